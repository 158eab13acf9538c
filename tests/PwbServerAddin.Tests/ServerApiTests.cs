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
            Assert.Equal(new string[0], Run(store, @"
foreach (Item i in api.PerformQuery(""Part"", ""Assembly"", ""item_number"", ""P*"")) api.AddMessageToUser(i.getProperty(""item_number""));
foreach (Item i in api.GetItemsFromIds(""Part"", """ + P3 + "|" + P1 + @""")) api.AddMessageToUser(i.getProperty(""item_number""));
"));
        }
    }
}
