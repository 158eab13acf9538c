/*
 * Checks fetchPartnumber, fetchNomenclature and synchronizePart when their values come from a
 * server Method stored in the test store. For the first two, a setting in Configuration names the
 * Method. The request carries an object, its context, two siblings and its cadProperties, and the
 * answer lists one numbered entry per sibling plus a Count. Without the setting, each function
 * throws. The last test stores an autoname Method and checks that a new design table is created
 * under the name the Method computes.
 */
using System.Xml;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>
    /// NamingMethod reads the request as the store hands it over: siblingCount as an attribute,
    /// Context and each sibling_i as property items, and the configuration name as a property.
    /// Trace for i = 1: context ASM and sibling s2 give Partnumber ASM-s2, and nom BOLT M8 gives
    /// Nomenclature BOLT M8 1.
    /// </summary>
    public class NamingTests
    {
        /// <summary>
        /// A customer Method that answers one entry per sibling, built from the object, its context,
        /// its siblings, its cadProperties and the configuration name it was given.
        /// </summary>
        const string NamingMethod = @"
Item result = this.getInnovator().newItem();
for (int i = 0; i < int.Parse(this.getAttribute(""siblingCount"")); i++)
{
    Item entry = this.getInnovator().newItem(""Part"");
    entry.setAttribute(""Partnumber"", this.getPropertyItem(""Context"").getAttribute(""name"") + ""-"" + this.getPropertyItem(""sibling_"" + i).getAttribute(""name""));
    entry.setAttribute(""Class"", this.getType());
    entry.setAttribute(""Description"", this.getAttribute(""name""));
    entry.setAttribute(""Nomenclature"", this.getPropertyItem(""cadProperties"").getAttribute(""nom"") + "" "" + i);
    entry.setAttribute(""Info"", this.getProperty(""PwbConfigurationItemName""));
    result.appendItem(entry);
}
return result;";

        /// <summary>
        /// The request names no serverConfig, yet the tests expect the Method to see Configuration
        /// as PwbConfigurationItemName. The two siblings make siblingCount 2, and the answer's
        /// Count is 2.
        /// </summary>
        static string Request(string function) =>
            "<request cadClient='CATIA'><function name='" + function + "' information='-'>"
            + "<o><a name='Class'>/CAD/Mechanical/Part</a><a name='name'>bolt</a><cadProperties><a name='nom'>BOLT M8</a></cadProperties></o>"
            + "<context><o><a name='Class'>/CAD/Mechanical/Assembly</a><a name='name'>ASM</a></o></context>"
            + "<siblings><o><a name='name'>s1</a></o><o><a name='name'>s2</a></o></siblings>"
            + "</function></request>";

        [Fact]
        public void FetchPartnumberAnswersWhatTheMethodComputesForEachSibling()
        {
            var store = Host.NewStore();
            Host.Method(store, "NamingMethod", NamingMethod);
            Host.Setting(store, "CustomMethod_FetchPartnumber", "NamingMethod");
            XmlElement response = Host.Send(store, Request("fetchPartnumber"));

            // Each entry's attributes come back as elements suffixed with the entry's index, so
            // the second entry's Partnumber is Partnumber_1.
            Assert.Equal("ASM-s1", Host.Value(response, "//Partnumber_0"));
            Assert.Equal("ASM-s2", Host.Value(response, "//Partnumber_1"));
            // getType() in the Method gives CAD, not the class path /CAD/Mechanical/Part sent in
            // the request.
            Assert.Equal("CAD", Host.Value(response, "//Class_1"));
            Assert.Equal("bolt", Host.Value(response, "//Description_0"));
            Assert.Equal("BOLT M8 1", Host.Value(response, "//Nomenclature_1"));
            Assert.Equal("Configuration", Host.Value(response, "//Info_0"));
            Assert.Equal("2", Host.Value(response, "//Count"));
        }

        [Fact]
        public void FetchNomenclatureAnswersWhatTheMethodComputesForEachSibling()
        {
            var store = Host.NewStore();
            Host.Method(store, "NamingMethod", NamingMethod);
            Host.Setting(store, "CustomMethod_FetchNomenclature", "NamingMethod");
            XmlElement response = Host.Send(store, Request("fetchNomenclature"));

            Assert.Equal("BOLT M8 0", Host.Value(response, "//Nomenclature_0"));
            Assert.Equal("BOLT M8 1", Host.Value(response, "//Nomenclature_1"));
            Assert.Equal("bolt", Host.Value(response, "//Description_1"));
            Assert.Equal("Configuration", Host.Value(response, "//Info_1"));
            // The Method sets Partnumber as well, but fetchNomenclature's answer leaves it out;
            // Host.Value gives null for a missing node.
            Assert.Null(Host.Value(response, "//Partnumber_0"));
            Assert.Equal("2", Host.Value(response, "//Count"));
        }

        [Fact]
        public void WithoutItsMethodSettingEachFunctionFaults()
        {
            var store = Host.NewStore();
            // Host.Fault passes only if Send throws; each message names the Method the function
            // lacks.
            Assert.Contains("FetchPartnumberMethod not defined", Host.Fault(store, Request("fetchPartnumber")));
            Assert.Contains("FetchNomenclatureMethod not defined", Host.Fault(store, Request("fetchNomenclature")));
        }

        [Fact]
        public void AutonameWithThePartDialogRefreshOnNamesADesignTableOfANodeWithoutPartDialog()
        {
            // ASM-1 is in PDM with its part and has no part dialog; its new design table gets its number from the autoname Method.
            var store = Host.NewStore();
            string part = "A0000000000000000000000000000001", cad = "C0000000000000000000000000000001";
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + part + "'><item_number>ASM-1</item_number></Item>"
                + "<Item type='CAD' action='add' id='" + cad + "'><item_number>ASM-1</item_number><classification>Mechanical/Assembly</classification></Item>"
                + "<Item type='Part CAD' action='add'><source_id>" + part + "</source_id><related_id>" + cad + "</related_id></Item></AML>");
            // AutoM answers one item whose AutonameValue is DT- plus CtxObjItemNumber, so for
            // ASM-1 it gives DT-ASM-1.
            Host.Method(store, "AutoM", "Item r = this.getInnovator().newItem(); r.setProperty(\"AutonameValue\", \"DT-\" + this.getProperty(\"CtxObjItemNumber\")); return r;");
            foreach (string setting in new[] { "UseServerMethodsForAutoname", "UseDesignTables", "RefreshPartDlgAttrsDuringUpdate" })
                Host.Setting(store, setting, "true");
            // Node wraps a pdmNode for an item already in PDM with createNewVersion false; tag
            // says whether it is the part node or the file node.
            string Node(string tag, string cls, string id) => "<" + tag + " pdmClass='" + cls + "' pdmStatus='EXISTING' createNewVersion='false'><pdmNode><a name='OBID'>" + id + "</a><a name='Class'>" + cls + "</a></pdmNode></" + tag + ">";
            // The design table arrives named DT-1 and NOT_IN_PDM, and AutoM is named as the
            // autoname rule.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='synchronizePart' information='false|true|false|false'><pwbAutonameRule>AutoM</pwbAutonameRule><partNumber>ASM-1</partNumber>"
                + "<mainPsnNodeForSync><psnNode modified='true'><cadProperties><a name='CadPartNumber'>ASM-1</a><a name='CadFileName'>ASM-1.CATProduct</a></cadProperties></psnNode>"
                + Node("partPdmNodeForSync", "/Part/Assembly", part) + Node("filePdmNodeForSync", "/CAD/Mechanical/Assembly", cad) + "</mainPsnNodeForSync><auxPsnNodesForSync/><auxDrwNodesForSync/>"
                + "<refCadFileNodesForSync><refCadFileNodeForSync><psnNode><cadProperties><a name='CadPartNumber'>ASM-1</a></cadProperties></psnNode><designTableMgrForSync><designTableInfosForSync_New><designTableInfoForSync>"
                + "<cadDesignTable pdmObjName='DT-1' fileName='DT-1.xlsx'/><designTablePdmObj pdmClass='/Document/Specification' pdmStatus='NOT_IN_PDM'/><designTablePdmRel pdmClass='PwbCadDesignTable' pdmStatus='NOT_IN_PDM'/>"
                + "</designTableInfoForSync></designTableInfosForSync_New><designTableInfosForSync_NewlyRelated/><designTableInfosForSync_Deleted/><designTableInfosForSync_Untouched/></designTableMgrForSync></refCadFileNodeForSync></refCadFileNodesForSync>"
                + "</function></request>");

            Assert.Equal("SUCCEEDED", Host.Value(response, "//transactionStatus"));
            // The XPath literal is in double quotes because the message holds single quotes, and
            // it must match the whole message: DT-1 has been replaced by the Method's DT-ASM-1.
            Assert.NotNull(response.SelectSingleNode("//pdmMessage[.=\"Created '/Document/Specification' with name 'DT-ASM-1'.\"]"));
        }
    }
}
