/*
 * Tests the configuration of BOM relations through requests to the server add-in. Each test builds
 * a fresh store with Store, sends request XML through Host.Send, and checks the pdmMessage texts
 * of the answer and the ts_configuration_expression left on the stored Part BOM and BOM Instance
 * items. The first two tests call setConfigInfoToRelations directly. The last two install a server
 * Method through Call; its C# body uses PwbServerApi to build serial-range expressions, reads them
 * back, and reports what it saw as INFORMATION messages.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>BOM configuration: setConfigInfoToRelations, and PwbServerApi's serial-range calls from a customer Method.</summary>
    public class BomConfigTests
    {
        /// <summary>
        /// Fixed 32-character ids, with one leading letter per item kind, so that requests and
        /// assertions can name items without reading them back from the store.
        /// </summary>
        private const string P1 = "A0000000000000000000000000000001", B1 = "B0000000000000000000000000000001", B2 = "B0000000000000000000000000000002",
            I1 = "C0000000000000000000000000000001", I2 = "C0000000000000000000000000000002", I3 = "C0000000000000000000000000000003",
            Config = "D0000000000000000000000000000001";

        /// <summary>
        /// Part P-1 holds P-2 by Part BOM B1 (instances I1, I2, I3) and P-3 by Part BOM B2; one TS_BOMConfiguration;
        /// instance relations in their own items for the Part BOM.
        /// </summary>
        private static Innovator Store(bool separateRelations = true)
        {
            var store = Host.NewStore();
            Host.Setting(store, "UseBomPartStructure", "true");
            // Without this setting the instance-relation actions are refused; the second test
            // builds the store with false to check exactly that.
            if (separateRelations) Host.Setting(store, "UseSeparateRelationsForInstances", "true");
            // One AML batch. B1 carries its three BOM Instance items, I1 to I3, nested under
            // Relationships to match quantity 3. B2 has quantity 1 and no instances. The
            // TS_BOMConfiguration is the one every SetConfig request names.
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + P1 + "'><item_number>P-1</item_number></Item>"
                + "<Item type='Part' action='add' id='A0000000000000000000000000000002'><item_number>P-2</item_number></Item>"
                + "<Item type='Part' action='add' id='A0000000000000000000000000000003'><item_number>P-3</item_number></Item>"
                + "<Item type='Part BOM' action='add' id='" + B1 + "'><source_id>" + P1 + "</source_id><related_id>A0000000000000000000000000000002</related_id><quantity>3</quantity><Relationships>"
                + Instance(I1, "I1") + Instance(I2, "I2") + Instance(I3, "I3") + "</Relationships></Item>"
                + "<Item type='Part BOM' action='add' id='" + B2 + "'><source_id>" + P1 + "</source_id><related_id>A0000000000000000000000000000003</related_id><quantity>1</quantity></Item>"
                + "<Item type='TS_BOMConfiguration' action='add' id='" + Config + "'><ts_name>Config</ts_name></Item></AML>");
            return store;
        }

        private static string Instance(string id, string name) => "<Item type='BOM Instance' action='add' id='" + id + "'><pwb_cad_instance_name>" + name + "</pwb_cad_instance_name></Item>";

        /// <summary>
        /// information carries the action: SetConfig_ or RemoveConfig_, followed by RefRel or
        /// InstRel. The first o names the configuration by Class and OBID, and the r elements after
        /// it are the relations to change.
        /// </summary>
        private static string SetConfig(string action, string relations) =>
            "<request cadClient='CATIA'><function name='setConfigInfoToRelations' information='" + action + "'>"
            + "<o><a name='Class'>TS_BOMConfiguration</a><a name='OBID'>" + Config + "</a></o>" + relations + "</function></request>";

        /// <summary>
        /// A reference relation is named by PwbRelationKey; cls lets a test send a relation type
        /// the function must reject.
        /// </summary>
        private static string Ref(string id, string cls = "Part BOM") => "<r><a name='Class'>" + cls + "</a><a name='PwbRelationKey'>" + id + "</a></r>";

        /// <summary>
        /// An instance relation is sent with Class Part BOM but with the BOM Instance id as its
        /// OBID.
        /// </summary>
        private static string Inst(string id) => "<r><a name='Class'>Part BOM</a><a name='OBID'>" + id + "</a></r>";

        /// <summary>
        /// Reads the value back from the store and gives an empty string when the property is
        /// absent, so an unset or removed configuration compares as "".
        /// </summary>
        private static string Expression(Innovator store, string type, string id) => store.getItemById(type, id).getProperty("ts_configuration_expression", "");

        /// <summary>
        /// Texts come in document order, so the assertions check both which messages came and in
        /// what order.
        /// </summary>
        private static string[] Messages(XmlElement response, string type) =>
            response.SelectNodes("//pdmMessage[@type='" + type + "']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();

        [Fact]
        public void SetConfigInfoToRelationsSetsAndClearsTheConfigurationOnReferenceAndInstanceRelations()
        {
            var store = Store();
            // B2 is listed twice, yet only two messages are expected for the three references.
            XmlElement response = Host.Send(store, SetConfig("SetConfig_RefRel", Ref(B1) + Ref(B2) + Ref(B2)));
            Assert.Equal(new[] { "Set configuration to Part BOM relation.", "Set configuration to Part BOM relation." }, Messages(response, "INFORMATION"));
            response = Host.Send(store, SetConfig("SetConfig_InstRel", Inst(I1) + Inst(I2)));
            Assert.Equal(new[] { "Set configuration to BOM Instance relation.", "Set configuration to BOM Instance relation." }, Messages(response, "INFORMATION"));
            // I3 was not sent and must stay empty, so setting instances touches only the ones
            // named.
            Assert.Equal(new[] { Config, Config, Config, Config, "" }, new[] { Expression(store, "Part BOM", B1), Expression(store, "Part BOM", B2),
                Expression(store, "BOM Instance", I1), Expression(store, "BOM Instance", I2), Expression(store, "BOM Instance", I3) });

            // Removing from B1 and then from I2 must leave B2 and I1 as they were.
            response = Host.Send(store, SetConfig("RemoveConfig_RefRel", Ref(B1)));
            Assert.Equal("Removed configuration from Part BOM relation.", Host.Value(response, "//pdmMessage"));
            Host.Send(store, SetConfig("RemoveConfig_InstRel", Inst(I2)));
            Assert.Equal(new[] { "", Config, Config, "" }, new[] { Expression(store, "Part BOM", B1), Expression(store, "Part BOM", B2),
                Expression(store, "BOM Instance", I1), Expression(store, "BOM Instance", I2) });
        }

        [Fact]
        public void SetConfigInfoToRelationsReportsEachRelationItCannotTakeAndGoesOn()
        {
            var store = Store();
            // The wrong type and the missing id each give one ERROR. B2, which comes after them,
            // is still set, so one failing relation does not stop the rest.
            XmlElement response = Host.Send(store, SetConfig("SetConfig_RefRel", Ref(B1, "Part CAD") + Ref("B0000000000000000000000000000009") + Ref(B2)));
            Assert.Equal(new[] { "Invalid relation type 'Part CAD'. Please contact your administrator.",
                "Item does not exist (Relation of type 'Part BOM' with ID' B0000000000000000000000000000009' does not exist.)" }, Messages(response, "ERROR"));
            Assert.Equal(new[] { "", Config }, new[] { Expression(store, "Part BOM", B1), Expression(store, "Part BOM", B2) });

            // This store lacks UseSeparateRelationsForInstances, so the instance action must fail
            // as a whole and leave I1 unchanged.
            store = Store(separateRelations: false);
            response = Host.Send(store, SetConfig("SetConfig_InstRel", Inst(I1)));
            Assert.Equal("'UseSeparateRelationsForInstances' is not set. Please contact your administrator.", Host.Value(response, "//pdmMessage[@type='ERROR']"));
            Assert.Equal("", Expression(store, "BOM Instance", I1));
        }

        /// <summary>
        /// Installs a Method named Ranges whose C# body opens a PwbServerApi, loads B1, defines
        /// read, runs code and returns api.GetResultItem(). It then calls the Method through
        /// callServerMethod and joins the INFORMATION messages with spaces. read(name) formats an
        /// instance's ranges as "froms-tos", so ranges 1..10 and 20..30 read as "1,20-10,30". code
        /// is pasted in as source, so it must be C# statements that may use api, inn, bom and read.
        /// </summary>
        private static string Call(Innovator store, string code)
        {
            Host.Method(store, "Ranges", "using (var api = new PwbServerApi(this)) {\n Innovator inn = this.getInnovator(); Item bom = inn.getItemById(\"Part BOM\", \"" + B1 + "\");\n"
                + " List<int> from, to;\n System.Func<string, string> read = name => { api.GetRangeConfigInfoOnRelation(bom, name, \"\", out from, out to); return string.Join(\",\", from) + \"-\" + string.Join(\",\", to); };\n"
                + code + "\n return api.GetResultItem();\n}");
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='callServerMethod' information='MethodType-SkriptApi|Ranges'/></request>");
            return string.Join(" ", Messages(response, "INFORMATION"));
        }

        [Fact]
        public void ACustomerMethodMakesSerialRangesAndReadsThemOnTheInstancesOfAMultiQuantityRelation()
        {
            var store = Store();
            // Before any configuration, I1 reads 1-9999. exprA (OR) gets R1 1..10 and R2 20..30,
            // built once from arguments and once from a property dictionary. exprB (AND) gets R3
            // 11..19 and is set on I3 directly. After SetConfigToInstances, the expected text
            // shows I1 reading exprA's ranges, and I2 and I3 reading exprB's.
            string said = Call(store, @"
  string before = read(""I1"");
  Item exprA = api.CreateSerialRangeConfigExpression(""EA"", ""OR"");
  Item exprB = api.CreateSerialRangeConfigExpression(new Dictionary<string, string> { { ""ts_name"", ""EB"" }, { ""ts_operation"", ""AND"" } });
  api.CreateConfigExprToConfigItemRelation(exprA, api.CreateSerialRangeConfigItem(""R1"", 1, 10));
  api.CreateConfigExprToConfigItemRelation(exprA, api.CreateSerialRangeConfigItem(new Dictionary<string, string> { { ""ts_name"", ""R2"" }, { ""ts_range_from"", ""20"" }, { ""ts_range_to"", ""30"" } }));
  api.CreateConfigExprToConfigItemRelation(exprB, api.CreateSerialRangeConfigItem(""R3"", 11, 19));
  api.SetConfigItemIdToRelation(inn.getItemById(""BOM Instance"", """ + I3 + @"""), exprB.getID());
  api.SetConfigToInstances(""I1"", ""I2"", bom, exprA, exprB, """");
  api.AddMessageToUser(before + "" "" + read(""I1"") + "" "" + read(""I2"") + "" "" + read(""I3"") + "" "" + api.ConfigurationExpressionType() + "" "" + api.BomConfigurationType());");
            // The last two words are the type names the API reports for configuration expressions
            // and for BOM configurations.
            Assert.Equal("1-9999 1,20-10,30 11-19 11-19 TS_ConfigurationExpression TS_BOMConfiguration", said);

            // Checks the stored result: EA keeps OR and is left unlocked, and I1 holds EA's id.
            // The three ranges are TS_BOMConfiguration items classified Serial Range, and EA links
            // to its two ranges through TS_ConfExprBOMConfig.
            Item exprA = Host.Aml(store, "<AML><Item type='TS_ConfigurationExpression' action='get'><ts_name>EA</ts_name></Item></AML>");
            Assert.Equal("OR", exprA.getProperty("ts_operation"));
            Assert.Equal("", exprA.getProperty("locked_by_id", ""));
            Assert.Equal(exprA.getID(), Expression(store, "BOM Instance", I1));
            Item ranges = Host.Aml(store, "<AML><Item type='TS_BOMConfiguration' action='get'><classification>Serial Range</classification></Item></AML>");
            Assert.Equal(3, ranges.getItemCount());
            Assert.Equal(2, store.applyAML("<AML><Item type='TS_ConfExprBOMConfig' action='get'><source_id>" + exprA.getID() + "</source_id></Item></AML>").getItemCount());
        }

        [Fact]
        public void ReadingRangesFailsOnAnUnknownInstanceAnExpressionWithoutRangesOrARangeThatIsNoNumber()
        {
            // Each step runs in its own try, so every failure becomes one message and the later
            // steps still run. The failures are: I9 is not an instance of B1, E0 has no ranges,
            // RX's from value x is not a number, and SetConfigToInstances fails on I9.
            string said = Call(Store(), @"
  Item empty = api.CreateSerialRangeConfigExpression(""E0"", ""OR"");
  Item bad = api.CreateSerialRangeConfigExpression(""EX"", ""OR"");
  api.CreateConfigExprToConfigItemRelation(bad, api.CreateSerialRangeConfigItem(new Dictionary<string, string> { { ""ts_name"", ""RX"" }, { ""ts_range_from"", ""x"" }, { ""ts_range_to"", ""5"" } }));
  api.SetConfigItemIdToRelation(inn.getItemById(""BOM Instance"", """ + I1 + @"""), empty.getID());
  api.SetConfigItemIdToRelation(inn.getItemById(""BOM Instance"", """ + I2 + @"""), bad.getID());
  foreach (System.Action step in new System.Action[] { () => read(""I9""), () => read(""I1""), () => read(""I2""), () => api.SetConfigToInstances(""I1"", ""I9"", bom, empty, bad, """") })
    try { step(); } catch (System.Exception e) { api.AddMessageToUser(e.Message); }");
            // The four exception messages, joined in step order.
            Assert.Equal("ConfigFilterUtil.GetRelInstanceItem -> instance name 'I9' not found in multi quantity relation ! No related BOM config items ! "
                + "'ts_range_from' ('x') is not valid ! ConfigFilterUtil.GetInstanceRelationItems -> instance name 'I9' not found in multi quantity relation (2/2) !", said);
        }
    }
}
