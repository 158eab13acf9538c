using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>Finding items: query by attributes, execute a saved search, get objects by id.</summary>
    public class FindItemsTests
    {
        /// <summary>
        /// A store with the Part properties that a query looks up and four Parts: and
        /// B-300 classified Assembly, A-400 classified Component.
        /// </summary>
        private static Innovator PartStore()
        {
            var store = Host.NewStore();
            Host.Aml(store, "<AML><Item type='ItemType' action='add'><name>Part</name><keyed_name>Part</keyed_name><Relationships>"
                + "<Item type='Property' action='add'><name>item_number</name><keyed_name>item_number</keyed_name><data_type>string</data_type></Item>"
                + "</Relationships></Item>"
                + "<Item type='Part' action='add' id='11111111111111111111111111111111'><item_number>A-100</item_number><name>Alpha</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='22222222222222222222222222222222'><item_number>A-200</item_number><name>Beta</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='33333333333333333333333333333333'><item_number>B-300</item_number><name>Gamma</name><classification>Assembly</classification></Item>"
                + "<Item type='Part' action='add' id='44444444444444444444444444444444'><item_number>A-400</item_number><name>Delta</name><classification>Component</classification></Item></AML>");
            return store;
        }

        private static string Query(string o) =>
            "<request cadClient='CATIA'><function name='query' information='-'>" + o + "</function></request>";

        private static string[] Numbers(XmlElement response) =>
            response.SelectNodes("//o/a[@name='item_number']").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(n => n).ToArray();

        [Fact]
        public void QueryWithAWildcardOnAClassAnswersTheMatchingParts()
        {
            XmlElement response = Host.Send(PartStore(), Query("<o onlyCount='false'><a name='Class'>/Part/Assembly</a><d><a name='item_number'>A*</a></d></o>"));

            Assert.Equal(new[] { "A-100", "A-200" }, Numbers(response));
            Assert.Equal(new[] { "/Part/Assembly" }, response.SelectNodes("//o/a[@name='Class']").Cast<XmlNode>().Select(n => n.InnerText).Distinct());
            Assert.Equal("Alpha", Host.Value(response, "//o[a[@name='OBID']='11111111111111111111111111111111']/a[@name='name']"));
        }

        [Fact]
        public void QueryCountsReportsNoMatchCapsTheAnswerAndTakesOneObject()
        {
            var store = PartStore();
            Assert.Equal("Found 2 items which match the query criteria.",
                Host.Value(Host.Send(store, Query("<o onlyCount='true'><a name='Class'>/Part/Assembly</a><d><a name='item_number'>A*</a></d></o>")), "//pdmMessage[@type='INFORMATION']"));

            XmlElement none = Host.Send(store, Query("<o><a name='Class'>/Part/Assembly</a><d><a name='item_number'>Z*</a></d></o>"));
            Assert.Equal("NO_OBJECTS_FOUND", Host.Value(none, "//return"));
            Assert.Null(none.SelectSingleNode("//o"));

            Host.Setting(store, "MaxQueryResults", "2");
            XmlElement capped = Host.Send(store, Query("<o><a name='Class'>Part</a><d><a name='item_number'>A*</a></d></o>"));
            Assert.Equal(2, Numbers(capped).Length);
            Assert.Equal("More than 2 items found !", Host.Value(capped, "//pdmMessage[@type='WARNING']"));

            Assert.Contains("Nodes.Count == 2 != 1", Host.Fault(store, Query("<o><a name='Class'>Part</a></o><o><a name='Class'>Part</a></o>")));
        }

        [Fact]
        public void ExecuteAnswersWhatTheSavedSearchFindsAndReportsAMissingOne()
        {
            var store = PartStore();
            Host.Aml(store, "<AML><Item type='SavedSearch' action='add' id='5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A'><label>A assemblies</label><itname>Part</itname><criteria>"
                + "&lt;Item type='Part' action='get'&gt;&lt;item_number condition='like'&gt;A-%&lt;/item_number&gt;&lt;classification&gt;Assembly&lt;/classification&gt;&lt;/Item&gt;"
                + "</criteria></Item></AML>");

            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='execute' information='-'>"
                + "<o><a name='OBID'>5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A5A</a><a name='Class'>SavedSearch</a></o>"
                + "<o><a name='OBID'>6B6B6B6B6B6B6B6B6B6B6B6B6B6B6B6B</a><a name='Class'>SavedSearch</a></o></function></request>");

            Assert.Equal(new[] { "A-100", "A-200" }, Numbers(response));
            Assert.Equal("Item does not exist", Host.Value(response, "//pdmMessage[@type='ERROR']"));
        }

        [Fact]
        public void GetPdmObjectsAnswersTheAttributesAskedForAndListsTheIdsNotFound()
        {
            XmlElement response = Host.Send(PartStore(), "<request cadClient='CATIA'><function name='getPdmObjects' information='-'><o><a name='Class'>Part</a>"
                + "<a name='PdmKeys'>11111111111111111111111111111111|33333333333333333333333333333333|99999999999999999999999999999999</a>"
                + "<a name='AttributesToRetrieve'>item_number</a></o></function></request>");

            Assert.Equal(new[] { "A-100", "B-300" }, Numbers(response));
            Assert.Null(response.SelectSingleNode("//o/a[@name='name']"));
            Assert.Equal("99999999999999999999999999999999", Host.Value(response, "//objectsNotFound"));
        }
    }
}
