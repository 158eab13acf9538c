using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>PwbServerApi from a customer Method: queries, changes, locks, host look-ups, structure AML and BOM sync.</summary>
    public class ServerApiTests
    {
        private const string P1 = "A0000000000000000000000000000001", P2 = "A0000000000000000000000000000002", P3 = "A0000000000000000000000000000003",
            C1 = "C0000000000000000000000000000001", C2 = "C0000000000000000000000000000002";

        /// <summary>
        /// ItemType Part with its Property item_number; Parts P-1 (Assembly), P-2 (Assembly), P-3 (Component); CADs C-1 and C-2.
        /// </summary>
        private static Innovator Store()
        {
            var store = Host.NewStore();
            Host.Aml(store, "<AML><Item type='ItemType' action='add'><name>Part</name><keyed_name>Part</keyed_name><Relationships>"
                + "<Item type='Property' action='add'><name>item_number</name><keyed_name>item_number</keyed_name><data_type>string</data_type></Item>"
                + "<Item type='Property' action='add'><name>classification</name><keyed_name>classification</keyed_name><data_type>string</data_type></Item>"
                + "</Relationships></Item>"
                + "<Item type='Part' action='add' id='" + P1 + "'><item_number>P-1</item_number><name>One</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='" + P2 + "'><item_number>P-2</item_number><name>Two</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='" + P3 + "'><item_number>P-3</item_number><name>Three</name><classification>Component</classification></Item>"
                + "<Item type='CAD' action='add' id='" + C1 + "'><item_number>C-1</item_number><classification>Mechanical/Assembly</classification></Item>"
                + "<Item type='CAD' action='add' id='" + C2 + "'><item_number>C-2</item_number><classification>Mechanical/Part</classification></Item></AML>");
            return store;
        }

        private static int _Methods;

        /// <summary>Runs the body with `api` (a PwbServerApi of the Method) through callServerMethod; answers the messages to the user.</summary>
        private static string[] Run(Innovator store, string body, string type = "INFORMATION")
        {
            string name = "Api" + ++_Methods;
            Host.Method(store, name, "using (var api = new PwbServerApi(this)) {\n" + body + "\nreturn api.GetResultItem();\n}");
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='callServerMethod' information='MethodType-SkriptApi|" + name + "'/></request>");
            return response.SelectNodes("//pdmMessage[@type='" + type + "']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void Explore()
        {
            var store = Store();
            Host.Aml(store, "<AML><Item type='Part BOM' action='add' id='B0000000000000000000000000000012'><source_id>" + P1 + "</source_id><related_id>" + P2 + "</related_id><quantity>2</quantity></Item>"
                + "<Item type='Part BOM' action='add' id='B0000000000000000000000000000013'><source_id>" + P1 + "</source_id><related_id>" + P3 + "</related_id><quantity>1</quantity></Item>"
                + "<Item type='Sequence' action='add'><name>Seq</name><prefix>N-</prefix><pad>3</pad><initial_value>7</initial_value></Item>"
                + "<Item type='Variable' action='add'><name>V1</name><value>val1</value></Item>"
                + "<Item type='Identity' action='add'><name>Extra</name><keyed_name>Extra</keyed_name></Item>"
                + "<Item type='Part' action='edit' id='" + P3 + "'><locked_by_id>F0000000000000000000000000000009</locked_by_id></Item>"
                + "<Item type='Variable' action='add'><name>PwbServerLogDir</name><value>/tmp/w/scratch/J22/log</value></Item>"
                + "</AML>");
            System.IO.File.WriteAllText("/tmp/w/scratch/J22/out.txt", string.Join("\n", Run(store, @"
Innovator inn = this.getInnovator();
api.AddMessageToUser(""var:"" + api.GetValueOfVariable(""V1""));
try { api.GetValueOfVariable(""Nope""); } catch (Exception e) { api.AddMessageToUser(""novar:"" + e.Message); }
api.AddMessageToUser(""count:"" + api.GetRelationshipCount(inn.getItemById(""Part"", """ + P1 + @"""), ""Part BOM"") + "","" + api.GetRelationshipCount(inn.getItemById(""Part"", """ + P2 + @"""), ""Part BOM""));
api.AddMessageToUser(""seq:"" + api.GetNextAutonameSequence(""Seq"") + "","" + api.GetNextAutonameSequence(""Seq""));
try { api.GetNextAutonameSequence(""NoSeq""); } catch (Exception e) { api.AddMessageToUser(""noseq:"" + e.Message); }
api.AddMessageToUser(""id:"" + api.CurrentUserHasIdentity(""Extra""));
api.AddMessageToUser(""grant:"" + api.GrantIdentity(""Extra"") + "","" + api.CurrentUserHasIdentity(""Extra""));
api.RevokeIdentity(""Extra"");
api.AddMessageToUser(""revoke:"" + api.CurrentUserHasIdentity(""Extra"") + "","" + api.GrantIdentity(""Nobody""));
Item created = api.CreateItem(""Part"", ""Assembly"", new Dictionary<string, string> { { ""item_number"", ""P-9"" } });
api.AddMessageToUser(""created:"" + created.getProperty(""item_number"") + "","" + created.getProperty(""classification"") + "","" + created.getLockStatus());
Item rel = api.CreateRelation(inn.getItemById(""Part"", """ + P2 + @"""), created, ""Part BOM"", new Dictionary<string, string> { { ""quantity"", ""5"" } });
api.AddMessageToUser(""rel:"" + rel.getType() + "","" + rel.getProperty(""source_id"") + "","" + rel.getProperty(""related_id"") + "","" + rel.getProperty(""quantity""));
Item locked = api.LockItem(inn.getItemById(""Part"", """ + P1 + @"""));
api.AddMessageToUser(""lock:"" + locked.getLockStatus() + "","" + inn.getItemById(""Part"", """ + P1 + @""").getProperty(""locked_by_id""));
Item upd = api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""Uno"" } }, inn.getItemById(""Part"", """ + P1 + @"""));
api.AddMessageToUser(""upd:"" + upd.getProperty(""name"") + "","" + inn.getItemById(""Part"", """ + P1 + @""").getLockStatus());
Item unl = api.UnlockItem(inn.getItemById(""Part"", """ + P1 + @"""));
api.AddMessageToUser(""unlock:"" + unl.getLockStatus() + "","" + inn.getItemById(""Part"", """ + P1 + @""").getProperty(""locked_by_id""));
try { api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""X"" } }, inn.getItemById(""Part"", """ + P1 + @""")); } catch (Exception e) { api.AddMessageToUser(""notlocked:"" + e.Message); }
upd = api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""Una"" } }, inn.getItemById(""Part"", """ + P1 + @"""), true);
api.AddMessageToUser(""claimupd:"" + upd.getProperty(""name"") + "","" + inn.getItemById(""Part"", """ + P1 + @""").getLockStatus());
Item p2 = inn.getItemById(""Part"", """ + P2 + @""");
p2.setProperty(""name"", ""Dos"");
upd = api.UpdateItem(p2, true);
api.AddMessageToUser(""upditem:"" + upd.getProperty(""name"") + "","" + inn.getItemById(""Part"", """ + P2 + @""").getLockStatus());
Item p3 = inn.getItemById(""Part"", """ + P3 + @""");
p3.setProperty(""name"", ""Tres"");
try { api.UpdateItem(p3, true); } catch (Exception e) { api.AddMessageToUser(""other:"" + e.Message); }
try { api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""X"" } }, inn.getItemById(""Part"", """ + P3 + @"""), true); } catch (Exception e) { api.AddMessageToUser(""other2:"" + e.Message); }
List<PwbServerAddin.PwbApi.Rel> rels;
api.GetRelatedItems(""Part"", """", """ + P1 + @""", ""Part BOM"", """", true, out rels);
foreach (var r in rels) if (r.GetRightObj().Attr[""item_number""] == ""P-3"") api.DeleteRelation(r);
api.AddMessageToUser(""del:"" + api.GetRelationshipCount(inn.getItemById(""Part"", """ + P1 + @"""), ""Part BOM""));
try { api.DeleteRelation(new PwbServerAddin.PwbApi.Rel(inn.getItemById(""Part BOM"", ""B0000000000000000000000000000012""))); } catch (Exception e) { api.AddMessageToUser(""del2:"" + e.Message); }
api.AddMessageToUser(""del2:"" + api.GetRelationshipCount(inn.getItemById(""Part"", """ + P1 + @"""), ""Part BOM""));
")));
        }
    }
}
