/*
 * Exercises PwbServerApi as seen from inside a customer Method. Run wraps a C# body into a Method
 * that has `api` and `inn` in scope. The Method is called through callServerMethod, and the
 * INFORMATION messages it produced come back in order. Fails wraps a statement so a thrown
 * exception becomes a message, which lets error texts join the same list as results. Tests compare
 * that list whole, so message order matters. Store, SyncStore and the extra AML in each test set
 * up only the items each call reads.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>
    /// PwbServerApi from a customer Method run by callServerMethod: queries, changes, locks and
    /// identities, host look-ups, structure and neighbourhood AML, and the CAD-to-BOM sync.
    /// </summary>
    public class ServerApiTests
    {
        private const string P1 = "A0000000000000000000000000000001", P2 = "A0000000000000000000000000000002", P3 = "A0000000000000000000000000000003",
            C1 = "C0000000000000000000000000000001", C2 = "C0000000000000000000000000000002", C3 = "C0000000000000000000000000000003",
            Other = "F0000000000000000000000000000009";

        /// <summary>
        /// The identity matrix as sixteen values, used for every CAD Instance here.
        /// </summary>
        private const string Unit = "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1";

        /// <summary>
        /// ItemType Part with its Properties item_number and classification; Parts P-1 and P-2
        /// (Assembly), P-3 (Component, claimed by another user); BOM P-1 → P-2 (quantity 2,
        /// instances I1 and I2) → P-3; Part CAD P-1 → C-1; CAD C-1 holds C-2 (box 0..10) and
        /// C-3 (box 50..60 in x), one instance each.
        /// </summary>
        private static Innovator Store()
        {
            var store = Host.NewStore();
            // item_number is given a stored_length of 8. That makes the 11-character "P-123456789"
            // too long once CheckAttributeValueLength is on. Part has no name Property here, which
            // is why a query on name fails.
            string aml = "<AML><Item type='ItemType' action='add'><name>Part</name><keyed_name>Part</keyed_name><Relationships>"
                + "<Item type='Property' action='add'><name>item_number</name><keyed_name>item_number</keyed_name><data_type>string</data_type><stored_length>8</stored_length></Item>"
                + "<Item type='Property' action='add'><name>classification</name><keyed_name>classification</keyed_name><data_type>string</data_type><stored_length>64</stored_length></Item>"
                + "</Relationships></Item>"
                + "<Item type='User' action='add' id='" + Other + "'><login_name>other</login_name><keyed_name>other</keyed_name></Item>"
                + "<Item type='Part' action='add' id='" + P1 + "'><item_number>P-1</item_number><name>One</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='" + P2 + "'><item_number>P-2</item_number><name>Two</name><classification>Assembly</classification><created_on>2000-01-02T10:15:30</created_on></Item>"
                + "<Item type='Part' action='add' id='" + P3 + "'><item_number>P-3</item_number><name>Three</name><classification>Component</classification><locked_by_id>" + Other + "</locked_by_id></Item>"
                + "<Item type='Part BOM' action='add' id='B0000000000000000000000000000012'><source_id>" + P1 + "</source_id><related_id>" + P2 + "</related_id><quantity>2</quantity><Relationships>"
                + "<Item type='BOM Instance' action='add'><pwb_cad_instance_name>I1</pwb_cad_instance_name></Item><Item type='BOM Instance' action='add'><pwb_cad_instance_name>I2</pwb_cad_instance_name></Item></Relationships></Item>"
                + "<Item type='Part BOM' action='add' id='B0000000000000000000000000000023'><source_id>" + P2 + "</source_id><related_id>" + P3 + "</related_id><quantity>1</quantity></Item>"
                + "<Item type='Part CAD' action='add'><source_id>" + P1 + "</source_id><related_id>" + C1 + "</related_id></Item>"
                + "<Item type='CAD' action='add' id='" + C1 + "'><item_number>C-1</item_number><classification>Mechanical/Assembly</classification></Item>";
            // Each pair is an id suffix and x_min, with x_max = x_min + 10. C-2 spans 0..10 and
            // C-3 spans 50..60 in x, and both span 0..10 in y and z. Their relations get ids
            // ending 12 and 13.
            foreach (var cad in new[] { new[] { "2", "0" }, new[] { "3", "50" } })
                aml += "<Item type='CAD' action='add' id='C000000000000000000000000000000" + cad[0] + "'><item_number>C-" + cad[0] + "</item_number><classification>Mechanical/Part</classification>"
                    + "<x_min>" + cad[1] + "</x_min><y_min>0</y_min><z_min>0</z_min><x_max>" + (int.Parse(cad[1]) + 10) + "</x_max><y_max>10</y_max><z_max>10</z_max></Item>"
                    + "<Item type='CAD Structure' action='add' id='E000000000000000000000000000001" + cad[0] + "'><source_id>" + C1 + "</source_id><related_id>C000000000000000000000000000000" + cad[0] + "</related_id>"
                    + "<classification>Structure</classification><Relationships><Item type='CAD Instance' action='add'><name>C-" + cad[0] + ".1</name><transformation_matrix>" + Unit + "</transformation_matrix></Item></Relationships></Item>";
            Host.Aml(store, aml + "</AML>");
            return store;
        }

        /// <summary>
        /// Counts Methods across all Runs, so each Method gets a new name even when one store runs
        /// several bodies.
        /// </summary>
        private static int _Methods;

        /// <summary>
        /// Runs the C# body with `api` (the Method's PwbServerApi) and `inn` as a SkriptApi Method
        /// through callServerMethod; answers the INFORMATION messages it gave the user.
        /// </summary>
        private static string[] Run(Innovator store, string body)
        {
            string name = "Api" + ++_Methods;
            // The body sits inside a using block, so api is disposed only after GetResultItem has
            // built the answer.
            Host.Method(store, name, "Innovator inn = this.getInnovator();\nusing (var api = new PwbServerApi(this)) {\n" + body + "\nreturn api.GetResultItem();\n}");
            // The information names the method type SkriptApi and the Method's name, separated by
            // a bar.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='callServerMethod' information='MethodType-SkriptApi|" + name + "'/></request>");
            // WARNING and ERROR messages are dropped, so only what the body told the user is
            // compared.
            return response.SelectNodes("//pdmMessage[@type='INFORMATION']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        /// <summary>C# that tells the user the message of the exception the statement throws.</summary>
        private static string Fails(string statement) => "try { " + statement + "; } catch (Exception e) { api.AddMessageToUser(e.Message); }\n";

        /// <summary>
        /// An absent property yields the empty string given as default, which lets tests compare
        /// unset values to "".
        /// </summary>
        private static string Property(Innovator store, string type, string id, string property) => store.getItemById(type, id).getProperty(property, "");

        [Fact]
        public void QueriesFindItemsByAttributeByIdsAlongRelationsAndTheNewestGeneration()
        {
            var store = Store();
            // Versioning P2 creates generation 2 named Two-2. The extra BOM gives P1 a second
            // child, P-3.
            Host.Aml(store, "<AML><Item type='Part' action='version' id='" + P2 + "'><name>Two-2</name></Item>"
                + "<Item type='Part BOM' action='add'><source_id>" + P1 + "</source_id><related_id>" + P3 + "</related_id><quantity>1</quantity></Item></AML>");
            string[] messages = Run(store, @"
foreach (Item i in api.PerformQuery(""Part"", ""Assembly"", ""item_number"", ""P*"")) api.AddMessageToUser(""query "" + i.getProperty(""item_number""));
foreach (Item i in api.GetItemsFromIds(""Part"", """ + P3 + "|" + C1 + "|" + P1 + @""")) api.AddMessageToUser(""ids "" + i.getProperty(""item_number""));
List<PwbServerAddin.PwbApi.Rel> rels;
api.GetRelatedItems(new PwbServerAddin.PwbApi.Obj(inn.getItemById(""Part"", """ + P1 + @""")), ""Part BOM"", """", true, out rels, ""BOM Instance"");
foreach (var r in rels) api.AddMessageToUser(""bom "" + r.Attr[""quantity""] + "" "" + r.GetRightObj().Attr[""item_number""] + "" "" + string.Join("","", r.InstanceRelDict.Keys.OrderBy(k => k)));
api.GetRelatedItems(""CAD"", """", """ + C1 + @""", ""Part CAD"", """", false, out rels);
foreach (var r in rels) api.AddMessageToUser(""parts of C-1 "" + r.GetLeftObj().Attr[""item_number""]);
var newest = api.GetNewestGenerationOfObj(new PwbServerAddin.PwbApi.Obj(inn.getItemById(""Part"", """ + P2 + @""")));
api.AddMessageToUser(""newest "" + newest.Attr[""generation""] + "" "" + newest.Attr[""name""]);
" + Fails(@"api.PerformQuery(""Part"", """", ""name"", ""One"")") + Fails(@"api.GetRelatedItems(""Part"", """", """ + P1 + @""", ""Part BOM"", """", false, out rels)")
  + Fails(@"api.GetRelatedItems(""Part"", """", """ + P1 + @""", ""Document"", """", true, out rels)"));

            // The query answers P-1 and P-2 but not P-3, a Component, and not P-2's older
            // generation. The id list keeps its order and skips C1, which is not a Part. The P-3
            // BOM has no instances, leaving an empty tail. Each failing call adds its exception
            // text after the results.
            Assert.Equal(new[] { "query P-1", "query P-2", "ids P-3", "ids P-1", "bom 2 P-2 I1,I2", "bom 1 P-3 ", "parts of C-1 P-1", "newest 2 Two-2",
                "Property 'name' not found for item type 'Part'.", "ExpandRel.ExpandSingleLevelInternal -> 'Part BOM': IsLeftToRight == false !",
                "ExpandRel.GetRelatedItems -> relation type 'Document' is not supported." }, messages);
        }

        [Fact]
        public void TheQueryStringBuildersMakeConditionsThatTheStoreRuns()
        {
            // Each built condition is run as the body of a Part get, and the item numbers found
            // are listed.
            string[] messages = Run(Store(), @"
foreach (string condition in new[] {
    api.ReturnRegularAttrQueryString("""", ""item_number"", ""P-%""), api.ReturnBetweenAttrQueryString("""", ""name"", ""O"", ""Th""),
    api.ReturnMoreThanAttrQueryString("""", ""item_number"", ""P-1"") + api.ReturnLessThanAttrQueryString("""", ""item_number"", ""P-3""),
    api.ReturnDateTimeAttrQueryString("""", ""created_on"", ""2000-01-02 10:15:30""), api.ReturnDateTimeAttrQueryString("""", ""name"", ""T%"") }) {
  Item found = inn.applyAML(""<AML><Item type='Part' action='get'>"" + condition + ""</Item></AML>"");
  string numbers = """";
  for (int i = 0; i < found.getItemCount(); i++) numbers += found.getItemByIndex(i).getProperty(""item_number"") + "" "";
  api.AddMessageToUser(numbers);
}
api.AddMessageToUser(api.ReturnDateTimeAttrQueryString(""<x/>"", ""created_on"", ""2000-01-02 10:15:30""));");

            // The name range O to Th keeps "One" but not "Three" or "Two", which sort after "Th".
            // The two item-number bounds together leave P-2. The date string matches P-2's exact
            // second. The last line shows the condition: the given prefix is kept, the value
            // changes to ISO form, and the range runs from ge that second to lt the next.
            Assert.Equal(new[] { "P-1 P-2 P-3 ", "P-1 ", "P-2 ", "P-2 ", "P-2 P-3 ",
                "<x/><and><created_on condition='ge'>2000-01-02T10:15:30</created_on><created_on condition='lt'>2000-01-02T10:15:31</created_on></and>" }, messages);
        }

        [Fact]
        public void ChangesCreateRelateUpdateAndDeleteItemsAndRelations()
        {
            var store = Store();
            string[] messages = Run(store, @"
Item created = api.CreateItem(""Part"", ""Component"", new Dictionary<string, string> { { ""item_number"", ""P-9"" }, { ""classification"", ""Assembly"" } });
Item rel = api.CreateRelation(inn.getItemById(""Part"", """ + P2 + @"""), created, ""Part BOM"", new Dictionary<string, string> { { ""quantity"", ""5"" } });
api.AddMessageToUser(created.getID() + "" "" + rel.getProperty(""related_id"") + "" "" + rel.getProperty(""source_id""));
api.LockItem(inn.getItemById(""Part"", """ + P1 + @"""));
api.AddMessageToUser(api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""Uno"" } }, inn.getItemById(""Part"", """ + P1 + @""")).getProperty(""name""));
Item p2 = inn.getItemById(""Part"", """ + P2 + @""");
p2.setProperty(""name"", ""Dos"");
api.AddMessageToUser(api.UpdateItem(p2, true).getProperty(""name""));
List<PwbServerAddin.PwbApi.Rel> rels;
api.GetRelatedItems(""Part"", """", """ + P1 + @""", ""Part BOM"", """", true, out rels);
api.DeleteRelation(rels[0]);
api.DeleteRelation(new PwbServerAddin.PwbApi.Rel(inn.getItemById(""Part BOM"", ""B0000000000000000000000000000023"")));");

            // The new id is the first word of the first message, which also carries the relation's
            // related and source ids.
            string newId = messages[0].Split(' ')[0];
            Assert.Equal(newId + " " + newId + " " + P2, messages[0]);
            Assert.Equal("P-9", Property(store, "Part", newId, "item_number"));
            Assert.Equal("Component", Property(store, "Part", newId, "classification"));
            Assert.Equal("5", Host.Aml(store, "<AML><Item type='Part BOM' action='get'><related_id>" + newId + "</related_id></Item></AML>").getProperty("quantity"));
            Assert.Equal(new[] { "Uno", "Dos" }, messages.Skip(1));
            Assert.Equal(store.getUserID(), Property(store, "Part", P1, "locked_by_id"));
            Assert.Equal("Uno", Property(store, "Part", P1, "name"));
            Assert.Equal("", Property(store, "Part", P2, "locked_by_id"));
            Assert.Equal("Dos", Property(store, "Part", P2, "name"));
            Item boms = Host.Aml(store, "<AML><Item type='Part BOM' action='get'/></AML>");
            Assert.Equal(P2 + " " + newId, boms.getProperty("source_id") + " " + boms.getProperty("related_id"));
        }

        [Fact]
        public void ChangesRefuseItemsClaimedByAnotherUserOrNotClaimedAndValuesTooLong()
        {
            var store = Store();
            // With this setting on, a value longer than the Property's stored_length is refused.
            Host.Setting(store, "CheckAttributeValueLength", "true");
            string[] messages = Run(store, @"
Item p3 = inn.getItemById(""Part"", """ + P3 + @""");
p3.setProperty(""name"", ""Tres"");
" + Fails("api.UpdateItem(p3, true)") + Fails(@"api.UpdateAttrs(new Dictionary<string, string> { { ""name"", ""Uno"" } }, inn.getItemById(""Part"", """ + P1 + @"""))")
  + @"api.AddMessageToUser(api.CreateItem(""Part"", ""Assembly"", new Dictionary<string, string> { { ""item_number"", ""P-123456789"" } }).getErrorString());
Item instance = inn.newItem(""BOM Instance"", ""get"").apply().getItemByIndex(0);
" + Fails("api.DeleteRelation(new PwbServerAddin.PwbApi.Rel(instance))"));

            Assert.Equal(new[] {
                "PwbServerApi.UpdateItem -> Part with ID: '" + P3 + "' is locked by another User. Item Update not possible.",
                "PwbServerApi.UpdateAttrs -> Part with ID: '" + P1 + "' is not locked. Attribute Update not possible.",
                "String exceeds the property length. Type: [Part], Property: [item_number], Value: [P-123456789], Length: [8], Attributes: [(classification ,\"Assembly\")]",
                "PwbServerApi.DeleteRelation -> cannot retrieve source item from type '' and id '" + "B0000000000000000000000000000012" + "' !" }, messages);
            Assert.Equal("Three", Property(store, "Part", P3, "name"));
            Assert.Equal("One", Property(store, "Part", P1, "name"));
            // Still three Parts, so the too-long creation left nothing behind.
            Assert.True(Host.Aml(store, "<AML><Item type='Part' action='get' select='id'/></AML>").getItemCount() == 3);
        }

        [Fact]
        public void LocksAndIdentitiesAroundACall()
        {
            var store = Store();
            Host.Aml(store, "<AML><Item type='Identity' action='add'><name>Designers</name><keyed_name>Designers</keyed_name></Item>"
                + "<Item type='Part' action='version' id='" + P2 + "'><name>Two-2</name></Item></AML>");
            string[] messages = Run(store, @"
api.AddMessageToUser(api.LockItem(inn.getItemById(""Part"", """ + P1 + @""")).getLockStatus() + "" "" + inn.getItemById(""Part"", """ + P1 + @""").getProperty(""locked_by_id""));
api.AddMessageToUser(api.UnlockItem(inn.getItemById(""Part"", """ + P1 + @""")).getLockStatus() + "" "" + inn.getItemById(""Part"", """ + P1 + @""").getLockStatus());
api.AddMessageToUser(api.LockItem(inn.getItemById(""Part"", """ + P2 + @""")).getErrorString());
api.AddMessageToUser(api.UnlockItem(inn.getItemById(""Part"", """ + P3 + @""")).getLockStatus().ToString());
" + Fails(@"api.LockItem(inn.getItemById(""Part"", """ + P3 + @"""))") + @"
api.AddMessageToUser(api.CurrentUserHasIdentity(""Designers"") + "" "" + api.GrantIdentity(""Designers"") + "" "" + api.CurrentUserHasIdentity(""Designers""));
api.RevokeIdentity(""Designers"");
api.AddMessageToUser(api.CurrentUserHasIdentity(""Designers"") + "" "" + api.GrantIdentity(""Nobody"") + "" "" + api.CurrentUserHasIdentity(""Nobody""));");

            // The first message joins the lock status and the locked_by_id.
            Assert.Equal("1 " + store.getUserID(), messages[0]);
            Assert.Equal(new[] { "0 0", "P-2 can not be locked because it is not current.", "2" }, messages.Skip(1).Take(3));
            // Only the start of the message is compared; the server's exception text follows it.
            Assert.StartsWith("ArasUtil.SimpleAction (Part)/(" + P3 + ")/(lock) -> RequestItem (Aras.Server.Core.ItemIsLockedBySomeoneElseException", messages[4]);
            // Designers goes False, True, True across check, grant and check. After
            // RevokeIdentity, the next check is False again.
            Assert.Equal(new[] { "False True True", "False False False" }, messages.Skip(5));
            Assert.Equal(Other, Property(store, "Part", P3, "locked_by_id"));
        }

        [Fact]
        public void HostLookUpsAnswerVariablesRelationshipCountsAndSequenceNumbers()
        {
            var store = Store();
            Host.Aml(store, "<AML><Item type='Variable' action='add'><name>Plant</name><value>North</value></Item>"
                + "<Item type='Sequence' action='add'><name>Numbers</name><prefix>N-</prefix><pad>3</pad><initial_value>7</initial_value></Item>"
                + "<Item type='CADFiles' action='add'><source_id>" + C1 + "</source_id><attached_file><Item type='File' action='add'><filename>C-1.CATProduct</filename><checksum>AB</checksum></Item></attached_file></Item></AML>");
            string[] messages = Run(store, @"
api.AddMessageToUser(api.GetValueOfVariable(""Plant""));
List<IDictionary<string, string>> files;
api.GetSpecificCadFilesInfo(""" + C1 + @""", out files);
api.AddMessageToUser(string.Join("" "", files.Select(f => f[""filename""] + ""/"" + f[""checksum""])));
api.AddMessageToUser(api.GetRelationshipCount(inn.getItemById(""Part"", """ + P1 + @"""), ""Part BOM"") + "" "" + api.GetRelationshipCount(inn.getItemById(""Part"", """ + P3 + @"""), ""Part BOM""));
api.AddMessageToUser(api.GetNextAutonameSequence(""Numbers"") + "" "" + api.GetNextAutonameSequence(""Numbers""));
" + Fails(@"api.GetValueOfVariable(""Nope"")") + Fails(@"api.GetNextAutonameSequence(""Nope"")"));

            // P1 has one Part BOM and P3 has none, which gives "1 0". The unknown variable and the
            // unknown sequence each throw a message of their own.
            Assert.Equal(new[] { "North", "C-1.CATProduct/AB", "1 0", "N-007 N-008", "Errors retrieving value for Variable: [Nope]. No items of type 'Variable' found.",
                "Autoname functionality: sequence item with name 'Nope' does not exist" }, messages);
        }

        /// <summary>The AML that the Method answered as a message, as an element.</summary>
        private static XmlElement Aml(string message)
        {
            var document = new XmlDocument();
            document.LoadXml(message);
            return document.DocumentElement;
        }

        /// <summary>
        /// Joins the inner texts of every node the XPath selects, in document order, separated by
        /// spaces.
        /// </summary>
        private static string Numbers(XmlElement aml, string xpath) =>
            string.Join(" ", aml.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText));

        [Fact]
        public void FilteredStructureAmlOfAPartAndOfACadRoot()
        {
            string[] messages = Run(Store(), @"
api.AddMessageToUser(api.GetFilteredStructureAml(""" + P1 + @""", ""Part"", ""Part BOM"", """", """", new Dictionary<string, string> { { ""Part"", ""item_number"" }, { ""Part BOM"", ""quantity"" } }));
api.AddMessageToUser(api.GetFilteredStructureAml(""" + P1 + @""", ""Part"", ""Part BOM"", """", ""Cfg"", new Dictionary<string, string> { { ""Part"", ""item_number"" }, { ""Part BOM"", ""quantity"" } }));
api.AddMessageToUser(api.GetFilteredStructureAml(""" + C1 + @""", ""CAD"", ""CAD Structure"", """", """", new Dictionary<string, string> { { ""CAD"", ""item_number"" } }));
" + Fails(@"api.GetFilteredStructureAml("""", ""Part"", ""Part BOM"", """", """", new Dictionary<string, string>())")
  + Fails(@"api.GetFilteredStructureAml(""" + C1 + @""", ""Document"", ""CAD Structure"", """", """", new Dictionary<string, string>())"));

            XmlElement part = Aml(messages[0]);
            Assert.Equal("P-1", Numbers(part, "/Item[@id='" + P1 + "']/item_number"));
            // The structure goes two BOM levels deep, P-1 to P-2 to P-3. It also carries BOM
            // Instances and the Part's Part CAD relation.
            Assert.Equal("P-2 P-3", Numbers(part, "//Item[@type='Part BOM']/related_id/Item/item_number"));
            Assert.Equal("2", Numbers(part, "//Item[@type='Part BOM'][related_id/Item/item_number='P-2']/quantity"));
            Assert.Equal("I1 I2", Numbers(part, "//Item[@type='BOM Instance']/pwb_cad_instance_name"));
            Assert.Equal("C-1", Numbers(part, "/Item/Relationships/Item[@type='Part CAD']/related_id/Item/item_number"));
            Assert.Null(part.GetAttributeNode("effectivity"));

            XmlElement configured = Aml(messages[1]);
            Assert.Equal("Cfg", configured.GetAttribute("effectivity"));
            Assert.Equal("P-2 P-3", Numbers(configured, "//Item[@type='Part BOM']/related_id/Item/item_number"));

            XmlElement cad = Aml(messages[2]);
            // A CAD root gets resolution AsSaved, and the CAD Structure relations come with their
            // CAD Instances.
            Assert.Equal("AsSaved", cad.GetAttribute("resolution"));
            Assert.Equal("C-2 C-2.1 C-3 C-3.1", Numbers(cad, "//Item[@type='CAD Structure']/related_id/Item/item_number|//Item[@type='CAD Instance']/name"));
            Assert.Equal(new[] { "The source item ID must not be empty", "The item type has to be 'Part' or 'CAD'" }, messages.Skip(3));
        }

        [Fact]
        public void NeighbourhoodAmlKeepsWhatLiesWithinTheClearanceOfTheBox()
        {
            string[] messages = Run(Store(), @"
string errors;
var select = new Dictionary<string, string> { { ""CAD"", ""item_number"" }, { ""CAD Structure"", ""related_id"" } };
api.AddMessageToUser(api.GetNeighbourhoodAml(""" + C1 + @""", ""/CAD/Mechanical/Assembly"", ""CAD Structure"", ""LeftToRight"", """", select, ""5"", ""false"", ""0"", ""0"", ""0"", ""10"", ""10"", ""10"", out errors) + ""#"" + errors);
api.AddMessageToUser(api.GetNeighbourhoodAml(""" + C1 + @""", ""/CAD/Mechanical/Assembly"", ""CAD Structure"", ""LeftToRight"", """", select, ""45"", ""false"", ""0"", ""0"", ""0"", ""10"", ""10"", ""10"", out errors) + ""#"" + errors);
api.AddMessageToUser(api.GetNeighbourhoodAml(""" + C1 + @""", ""/CAD/Mechanical/Assembly"", ""CAD Structure"", ""LeftToRight"", """", select, ""5"", ""false"", ""x"", ""0"", ""0"", ""10"", ""10"", ""10"", out errors) + ""#"" + errors);");

            XmlElement near = Aml(messages[0].Split('#')[0]);
            Assert.Equal("C-1", Numbers(near, "/Item/item_number"));
            Assert.Equal("C-2", Numbers(near, "//related_id/Item/item_number"));
            Assert.Equal("C-2 C-3", Numbers(Aml(messages[1].Split('#')[0]), "//related_id/Item/item_number"));
            Assert.Equal("#Input string was not in a correct format.", messages[2]);
        }

        [Fact]
        public void NeighbourhoodAmlEscapesAnAmpersandInAnItemNumber()
        {
            var store = Store();
            // The stored item number holds a literal ampersand.
            Host.Aml(store, "<AML><Item type='CAD' action='edit' id='" + C2 + "'><item_number>C-2 &amp; 4</item_number></Item></AML>");
            string[] messages = Run(store, @"
string errors;
var select = new Dictionary<string, string> { { ""CAD"", ""item_number"" }, { ""CAD Structure"", ""related_id"" } };
api.AddMessageToUser(api.GetNeighbourhoodAml(""" + C1 + @""", ""/CAD/Mechanical/Assembly"", ""CAD Structure"", ""LeftToRight"", """", select, ""5"", ""false"", ""0"", ""0"", ""0"", ""10"", ""10"", ""10"", out errors));");
            // The answer parses as XML and yields the ampersand back, so it was escaped in the AML
            // text.
            Assert.Equal("C-2 & 4", Numbers(Aml(messages[0]), "//related_id/Item/item_number"));
        }

        /// <summary>
        /// Parts P-1..P-3, CADs C-1..C-4 with Part CAD P-n → C-n for n = 1..3; CAD C-1 holds C-2
        /// twice and C-3 once; no BOM yet.
        /// </summary>
        private static Innovator SyncStore()
        {
            var store = Host.NewStore();
            string aml = "<AML>";
            // CAD C-4 gets no Part and no Part CAD, which is what makes its sync report a missing
            // part.
            foreach (string n in new[] { "1", "2", "3", "4" })
                aml += (n == "4" ? "" : "<Item type='Part' action='add' id='A000000000000000000000000000000" + n + "'><item_number>P-" + n + "</item_number></Item>"
                    + "<Item type='Part CAD' action='add'><source_id>A000000000000000000000000000000" + n + "</source_id><related_id>C000000000000000000000000000000" + n + "</related_id></Item>")
                    + "<Item type='CAD' action='add' id='C000000000000000000000000000000" + n + "'><item_number>C-" + n + "</item_number><classification>Mechanical/Part</classification></Item>";
            // C-2 appears under two instance names and C-3 under one. That gives three BOM
            // Instances in all.
            foreach (var child in new[] { new[] { C2, "C-2.1", "C-2.2" }, new[] { C3, "C-3.1" } })
                aml += "<Item type='CAD Structure' action='add'><source_id>" + C1 + "</source_id><related_id>" + child[0] + "</related_id><classification>Structure</classification><Relationships>"
                    + string.Concat(child.Skip(1).Select(i => "<Item type='CAD Instance' action='add'><name>" + i + "</name><transformation_matrix>" + Unit + "</transformation_matrix></Item>"))
                    + "</Relationships></Item>";
            Host.Aml(store, aml + "</AML>");
            return store;
        }

        private static string[] Bom(Innovator store)
        {
            Item found = Host.Aml(store, "<AML><Item type='BOM Instance' action='get'/></AML>");
            // Each BOM Instance is paired with its BOM's related Part id and sorted, so order of
            // creation does not matter.
            return Enumerable.Range(0, found.getItemCount()).Select(i => found.getItemByIndex(i))
                .Select(i => store.getItemById("Part BOM", i.getProperty("source_id")).getProperty("related_id") + " " + i.getProperty("pwb_cad_instance_name")).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void SyncToBomApiMakesTheBomThatSyncStrucFileToPartMakesWithItsMessages()
        {
            var direct = SyncStore();
            // The same structure is synced directly through syncStrucFileToPart in a separate
            // store. Its BOM and message are the reference the API call must match.
            XmlElement response = Host.Send(direct, "<request cadClient='CATIA'><function name='syncStrucFileToPart' information='-'><o pwbCreateNewVersion='False'>"
                + "<a name='Class'>/CAD/Mechanical/Part</a><a name='OBID'>" + C1 + "</a><a name='NodeType'>OBJECT</a></o></function></request>");

            var store = SyncStore();
            string[] messages = Run(store, @"
List<string[]> messages;
foreach (string id in new[] { """ + C1 + @""", ""C0000000000000000000000000000004"", ""C00000000000000000000000000000FF"" }) {
  api.SyncToBomApi(""/CAD/Mechanical/Part"", id, out messages);
  foreach (var m in messages) api.AddMessageToUser(m[1] + "" "" + m[0]);
}");

            Assert.Equal(new[] { P2 + " C-2.1", P2 + " C-2.2", P3 + " C-3.1" }, Bom(direct));
            Assert.Equal(Bom(direct), Bom(store));
            Assert.Equal("INFORMATION " + Host.Value(response, "//pdmMessage[@type='INFORMATION']"), messages[0]);
            // The third id exists nowhere, so its sync reports an ERROR instead of throwing out of
            // the loop.
            Assert.Equal(new[] { "INFORMATION Synchronized the BOM structure for C-1", "ERROR CAD document 'C-4' (A.1) has no corresponding part.",
                "ERROR Item of type 'CAD' does not exist !" }, messages);
        }
    }
}
