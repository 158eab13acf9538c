/*
 * Runs the synchronizePart and synchronizeSubParts request handlers end to end. Each test makes a
 * fresh store with Host.NewStore, builds the request XML from the string builders below and sends
 * it through Host. It then checks both the XML response and the items read back from the store
 * with AML. The builders nest: SyncPart wraps the main node and the Child nodes, and each Child
 * combines Psn, Dialog, Pdm and Matrix, so passing or leaving out an OBID decides whether a node
 * goes as NOT_IN_PDM or EXISTING. Later requests in a test reuse OBIDs read from earlier
 * responses, so the order of sends within a test matters.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class SynchronizeTests
    {
        // ---- synchronizePart: the nodes of the request as the CAD client sends them ----

        /// <summary>A PDM node: NOT_IN_PDM without an id, else EXISTING (or the status given) with its OBID.</summary>
        static string Pdm(string tag, string cls, string id, string status = "EXISTING", string properties = "", bool newVersion = false) => id == null
            ? "<" + tag + " pdmClass='" + cls + "' pdmStatus='NOT_IN_PDM'/>"
            : "<" + tag + " pdmClass='" + cls + "' pdmStatus='" + status + "' createNewVersion='" + (newVersion ? "true" : "false") + "'><pdmNode><a name='OBID'>" + id + "</a><a name='Class'>" + cls + "</a>" + properties + "</pdmNode></" + tag + ">";

        /// <summary>
        /// The modified flag is always true, and the file name is the part number plus the
        /// extension, so Psn("PRT-1", "CATPart") names PRT-1.CATPart. The File items added in the
        /// first test use these same names.
        /// </summary>
        static string Psn(string number, string extension) =>
            "<psnNode modified='true'><cadProperties><a name='CadPartNumber'>" + number + "</a><a name='CadFileName'>" + number + "." + extension + "</a></cadProperties></psnNode>";

        /// <summary>
        /// Carries only the class and item_number; Id later finds the answered objects by exactly
        /// this class and number pair.
        /// </summary>
        static string Dialog(string cls, string number) => "<d class='" + cls + "'><a name='item_number'>" + number + "</a></d>";

        /// <summary>A placement: the unit matrix moved by x along the first axis.</summary>
        static string Matrix(int x)
        {
            // Cells are written row by row as CadMatrix11 to CadMatrix44, with 1 on the diagonal,
            // x in CadMatrix14 and 0 elsewhere. For x = 10 the sixteen values in order are 1 0 0
            // 10 0 1 0 0 0 0 1 0 0 0 0 1, which is the matrix string the tests expect back.
            string cells = "";
            // Both indices run 1 to 4 and are joined without a separator, so row 1, column 4 gives
            // CadMatrix14.
            for (int i = 1; i <= 4; i++)
                for (int j = 1; j <= 4; j++)
                    cells += "<a name='CadMatrix" + i + j + "'>" + (i == 1 && j == 4 ? x : i == j ? 1 : 0) + "</a>";
            return "<cadMatrix>" + cells + "</cadMatrix>";
        }

        /// <summary>A child CAD part placed in the main assembly as its instance number.n, with its part and its CAD Structure relation.</summary>
        static string Child(string number, int x, string part = null, string cad = null, string relation = null, string relationStatus = "EXISTING", bool newVersion = false, int instance = 1) =>
            "<auxPsnNodeForSync>" + Psn(number, "CATPart") + Dialog("/Part/Component", number)
            + Pdm("partPdmNodeForSync", "/Part/Component", part) + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Part", cad, newVersion: newVersion)
            + "<psnInstanceInformation><cadProperties><a name='CadInstanceName'>" + number + "." + instance + "</a></cadProperties>" + Matrix(x) + "</psnInstanceInformation>"
            + Pdm("structRelPdmNodeForSync", "/CAD Structure/Structure", relation, relationStatus, "<a name='Right'>" + cad + "</a><cadProperties><a name='CadInstanceName'>" + number + "." + instance + "</a></cadProperties>")
            + "</auxPsnNodeForSync>";

        /// <summary>The request for the main assembly ASM-1; information is createNewVersion|createParts|UseBomPartStructure|reconnect.</summary>
        static string SyncPart(string information, string children, string part = null, string cad = null, string mainAttributes = "", string drawings = "", string functionAttributes = "", bool newVersion = false) =>
            "<request cadClient='CATIA'><function name='synchronizePart' information='" + information + "' " + functionAttributes + "><partNumber>ASM-1</partNumber>"
            + "<mainPsnNodeForSync " + mainAttributes + ">" + Psn("ASM-1", "CATProduct") + Dialog("/Part/Assembly", "ASM-1")
            + Pdm("partPdmNodeForSync", "/Part/Assembly", part) + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Assembly", cad, newVersion: newVersion) + "</mainPsnNodeForSync>"
            + "<auxPsnNodesForSync>" + children + "</auxPsnNodesForSync><auxDrwNodesForSync>" + drawings + "</auxDrwNodesForSync></function></request>";

        /// <summary>The OBID of the answered &lt;o&gt; of that class and item number.</summary>
        static string Id(XmlElement response, string cls, string number) =>
            Host.Value(response, "//function/o[a[@name='Class']='" + cls + "' and a[@name='item_number']='" + number + "']/a[@name='OBID']");

        /// <summary>The answered &lt;r&gt; of that class between left and right.</summary>
        static XmlElement Relation(XmlElement response, string cls, string left, string right) =>
            (XmlElement)response.SelectSingleNode("//function/r[a[@name='Class']='" + cls + "' and a[@name='Left']='" + left + "' and a[@name='Right']='" + right + "']");

        /// <summary>
        /// The tests compare this text with SUCCEEDED or CHECK_FAILED.
        /// </summary>
        static string Status(XmlElement response) => Host.Value(response, "//transactionStatus");

        [Fact]
        public void SynchronizePartCreatesTheStructureThenVersionsItAndDeletesTheRelationOfARemovedChild()
        {
            var store = Host.NewStore();
            // No OBIDs are passed, so every part and file node goes as NOT_IN_PDM and the handler
            // must create them all. The information asks for no new version, created parts, no BOM
            // structure and no reconnect.
            XmlElement created = Host.Send(store, SyncPart("false|true|false|false", Child("PRT-1", 10) + Child("PRT-2", 20)));

            Assert.Equal("SUCCEEDED", Status(created));
            string asm = Id(created, "/CAD/Mechanical/Assembly", "ASM-1"), prt1 = Id(created, "/CAD/Mechanical/Part", "PRT-1"), prt2 = Id(created, "/CAD/Mechanical/Part", "PRT-2");
            string asmPart = Id(created, "/Part/Assembly", "ASM-1"), part1 = Id(created, "/Part/Component", "PRT-1"), part2 = Id(created, "/Part/Component", "PRT-2");
            Assert.All(new[] { asm, prt1, prt2, asmPart, part1, part2 }, Assert.NotNull);
            // Three CAD documents and three parts, each flagged PwbNewlyCreated because this
            // request created it.
            Assert.Equal(6, created.SelectNodes("//function/o[a/v[@name='PwbNewlyCreated']='true']").Count);
            Assert.NotNull(Relation(created, "Part CAD", asmPart, asm));
            Assert.NotNull(Relation(created, "Part CAD", part1, prt1));
            Assert.NotNull(Relation(created, "Part CAD", part2, prt2));
            // Each child gets a structure relation from the assembly CAD to its own CAD, beside
            // the Part CAD relation from each part to its CAD.
            XmlElement structure1 = Relation(created, "/CAD Structure/Structure", asm, prt1), structure2 = Relation(created, "/CAD Structure/Structure", asm, prt2);
            // Single values are answered in braces: Child's default instance 1 gives {PRT-1.1},
            // and x = 20 in CadMatrix14 gives {20}.
            Assert.Equal("{PRT-1.1}", Host.Value(structure1, "a/v[@name='CadInstanceNames']"));
            Assert.Equal("{20}", Host.Value(structure2, "a/v[@name='CadMatrix14']"));
            string relation1 = Host.Value(structure1, "a[@name='OBID']"), relation2 = Host.Value(structure2, "a[@name='OBID']");
            // The CAD Instance hangs under the structure relation as its source; it holds the
            // instance name and the sixteen matrix cells joined by spaces in row order.
            Item instance = Host.Aml(store, "<AML><Item type='CAD Instance' action='get'><source_id>" + relation1 + "</source_id></Item></AML>");
            Assert.Equal("PRT-1.1", instance.getProperty("name"));
            Assert.Equal("1 0 0 10 0 1 0 0 0 0 1 0 0 0 0 1", instance.getProperty("transformation_matrix"));

            // ASM-1 and PRT-1 (both with a file) are saved as new generations and PRT-2 was removed in CAD:
            // the new ASM-1 holds PRT-1.1 on the new PRT-1 only; the relations copied with ASM-1 are to be deleted.
            Host.Aml(store, "<AML><Item type='File' action='add' id='F0000000000000000000000000000001'><filename>ASM-1.CATProduct</filename></Item>"
                + "<Item type='File' action='add' id='F0000000000000000000000000000002'><filename>PRT-1.CATPart</filename></Item>"
                + "<Item type='CAD' action='edit' id='" + asm + "'><native_file>F0000000000000000000000000000001</native_file></Item>"
                + "<Item type='CAD' action='edit' id='" + prt1 + "'><native_file>F0000000000000000000000000000002</native_file></Item></AML>");
            // This time every node carries its OBID, the main node and PRT-1 ask for a new
            // version, and PRT-2's relation is marked TO_BE_DELETED. The leading true in the
            // information requests new versions.
            XmlElement updated = Host.Send(store, SyncPart("true|true|false|false",
                Child("PRT-1", 10, part1, prt1, relation1, newVersion: true) + Child("PRT-2", 20, part2, prt2, relation2, "TO_BE_DELETED"), asmPart, asm, newVersion: true));

            Assert.Equal("SUCCEEDED", Status(updated));
            // The handler reports the versioned child by its part number.
            Assert.NotNull(updated.SelectSingleNode("//pdmMessage[.='New version of child document is created in PDM: PRT-1']"));
            string asm2 = Id(updated, "/CAD/Mechanical/Assembly", "ASM-1"), prt1Second = Id(updated, "/CAD/Mechanical/Part", "PRT-1");
            // Generation 2 shows that the assembly and PRT-1 were each versioned once from the
            // first request's generation.
            Assert.Equal("2", store.getItemById("CAD", asm2).getProperty("generation"));
            Assert.Equal("2", store.getItemById("CAD", prt1Second).getProperty("generation"));
            // The new assembly's structure points at the second generation of PRT-1 and carries
            // the PRT-1.1 instance over to it.
            Item structure = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + asm2 + "</source_id></Item></AML>");
            Assert.Equal(prt1Second, structure.getProperty("related_id"));
            Assert.Equal("PRT-1.1", Host.Aml(store, "<AML><Item type='CAD Instance' action='get'><source_id>" + structure.getID() + "</source_id></Item></AML>").getProperty("name"));
            // Two relations are listed for deletion, the copies that came with the new ASM-1. Each
            // listed id no longer exists, while relation2 on the first generation still does, so
            // only the copies are deleted.
            XmlNodeList toDelete = updated.SelectNodes("//relationToDelete");
            Assert.Equal(2, toDelete.Count);
            Assert.All(toDelete.Cast<XmlNode>(), r => Assert.Null(store.getItemById("CAD Structure", r.InnerText)));
            Assert.NotNull(store.getItemById("CAD Structure", relation2));
        }

        /// <summary>With the defaults (CheckForDuplicateCadStructure, UseCadInstance) the existing relation is found through PE_GetResolvedStructure.</summary>
        [Fact]
        public void AnotherInstanceOfAChildInTheStructureJoinsItsCadStructureRelationWhichMovesToANewGenerationOfTheChild()
        {
            // A first request with one instance at x = 10 gives the assembly, the child and the
            // one relation whose id the later steps follow.
            var store = Host.NewStore();
            XmlElement created = Host.Send(store, SyncPart("false|true|false|false", Child("PRT-1", 10)));
            string asm = Id(created, "/CAD/Mechanical/Assembly", "ASM-1"), prt = Id(created, "/CAD/Mechanical/Part", "PRT-1");
            string asmPart = Id(created, "/Part/Assembly", "ASM-1"), part = Id(created, "/Part/Component", "PRT-1");
            string relation = Host.Value(Relation(created, "/CAD Structure/Structure", asm, prt), "a[@name='OBID']");
            Assert.NotNull(relation);

            // PRT-1.2 is placed at 20 in CAD; its relation is not in PDM yet.
            XmlElement updated = Host.Send(store, SyncPart("false|true|false|false", Child("PRT-1", 10, part, prt, relation) + Child("PRT-1", 20, part, prt, instance: 2), asmPart, asm));

            // The structure of asm is still the original relation, so the second instance PRT-1.2,
            // sent without a relation OBID, joined it instead of creating a new one.
            Assert.Equal("SUCCEEDED", Status(updated));
            Item structure = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + asm + "</source_id></Item></AML>");
            Assert.Equal(relation, structure.getID());
            // Ordering by name puts PRT-1.1 at index 0 and PRT-1.2 at index 1.
            Item instances = Host.Aml(store, "<AML><Item type='CAD Instance' action='get' orderBy='name'><source_id>" + relation + "</source_id></Item></AML>");
            Assert.Equal(2, instances.getItemCount());
            Assert.Equal("PRT-1.2", instances.getItemByIndex(1).getProperty("name"));
            Assert.Equal("1 0 0 20 0 1 0 0 0 0 1 0 0 0 0 1", instances.getItemByIndex(1).getProperty("transformation_matrix"));

            // PRT-1.3 is placed on a new generation of PRT-1: the relation to the older one moves to it and takes PRT-1.3.
            string newPrt = Host.Aml(store, "<AML><Item type='CAD' action='version' id='" + prt + "'/></AML>").getID();
            // Only instance 3 is sent, on the new generation newPrt and without a relation OBID.
            Assert.Equal("SUCCEEDED", Status(Host.Send(store, SyncPart("false|true|false|false", Child("PRT-1", 30, part, newPrt, instance: 3), asmPart, asm))));
            structure = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + asm + "</source_id></Item></AML>");
            // The relation keeps its id, but its related_id now names newPrt, and the PRT-1.3
            // instance is found under it by name.
            Assert.Equal(relation, structure.getID());
            Assert.Equal(newPrt, structure.getProperty("related_id"));
            Assert.Equal("PRT-1.3", Host.Aml(store, "<AML><Item type='CAD Instance' action='get'><source_id>" + relation + "</source_id><name>PRT-1.3</name></Item></AML>").getProperty("name"));
        }

        [Fact]
        public void SynchronizePartInBomModeRelatesTheDrawingToThePartAndTheAuxiliaryDocumentToTheCad()
        {
            var store = Host.NewStore();
            // The geometry child has no part node and no dialog, only a PSN node and a file node
            // not yet in PDM, so only a CAD part can come of it.
            string geometry = "<auxPsnNodeForSync>" + Psn("ASM-1-GEO", "CATPart") + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Part", null) + "</auxPsnNodeForSync>";
            // The drawing comes from a drwNode with only a file name, plus its dialog and a file
            // node not yet in PDM.
            string drawing = "<auxDrwNodeForSync>" + Dialog("/CAD/Mechanical/Drawing", "ASM-1-DRW")
                + "<drwNode><cadProperties><a name='CadFileName'>ASM-1.CATDrawing</a></cadProperties></drwNode>"
                + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Drawing", null) + "</auxDrwNodeForSync>";
            // The information turns off part creation and turns on the BOM structure, and
            // isBom='true' marks the main node as a BOM node.
            XmlElement response = Host.Send(store, SyncPart("false|false|true|false", geometry, mainAttributes: "isBom='true'", drawings: drawing));

            Assert.Equal("SUCCEEDED", Status(response));
            string part = Id(response, "/Part/Assembly", "ASM-1"), cad = Id(response, "/CAD/Mechanical/Assembly", "ASM-1");
            // The drawing is related to the assembly part through Part CAD like the main CAD,
            // while the geometry goes under the main CAD through a CAD Structure relation.
            Assert.NotNull(Relation(response, "Part CAD", part, cad));
            Assert.NotNull(Relation(response, "Part CAD", part, Id(response, "/CAD/Mechanical/Drawing", "ASM-1-DRW")));
            Assert.NotNull(Relation(response, "/CAD Structure/Structure", cad, Id(response, "/CAD/Mechanical/Part", "ASM-1-GEO")));
        }

        [Fact]
        public void SynchronizePartInBomModeCreatesThePartOfAMainNodeWithoutAFileNode()
        {
            var store = Host.NewStore();
            // Built by hand because SyncPart always adds a file node to the main node; this main
            // node has only the part node.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='synchronizePart' information='false|false|true|false'><partNumber>ASM-1</partNumber>"
                + "<mainPsnNodeForSync isBom='true'>" + Psn("ASM-1", "CATProduct") + Dialog("/Part/Assembly", "ASM-1") + Pdm("partPdmNodeForSync", "/Part/Assembly", null) + "</mainPsnNodeForSync>"
                + "<auxPsnNodesForSync/><auxDrwNodesForSync/></function></request>");

            Assert.Equal("SUCCEEDED", Status(response));
            // The answered OBID names a Part that exists in the store.
            Assert.NotNull(store.getItemById("Part", Id(response, "/Part/Assembly", "ASM-1")));
        }

        [Fact]
        public void SynchronizePartStopsOnAFailedCheckAndOnAMalformedInformation()
        {
            var store = Host.NewStore();
            // The setting names a custom method for the post-processing check, and the method
            // added next answers an error that includes its InputAttrXmlString property.
            Host.Setting(store, "CustomMethod_CheckPostProcUpdate", "CheckUpdate");
            Host.Method(store, "CheckUpdate", "return this.getInnovator().newError(\"not allowed: \" + this.getProperty(\"InputAttrXmlString\"));");

            // The function attribute CheckPostProcUpdate='X1' reaches the check method as that
            // property, as the expected message "not allowed: X1" shows.
            XmlElement response = Host.Send(store, SyncPart("false|true|false|false", Child("PRT-1", 10), functionAttributes: "CheckPostProcUpdate='X1'"));
            // A failed check gives CHECK_FAILED instead of a fault, with the method's text as a
            // WARNING message.
            Assert.Equal("CHECK_FAILED", Status(response));
            Assert.Equal("not allowed: X1", Host.Value(response, "//pdmMessage[@type='WARNING']"));
            // The test expects error code 0 from a get of all CAD items, meaning nothing was
            // stored before the check stopped the request.
            Assert.Equal("0", store.applyAML("<AML><Item type='CAD' action='get'/></AML>").getErrorCode());

            // With three fields instead of four, the request faults, and the fault text names both
            // lengths.
            Assert.Contains("ArrayLength == 3 != 4", Host.Fault(store, SyncPart("false|true|false", Child("PRT-1", 10))));
        }

        // ---- synchronizeSubParts ----

        const string A = "A0000000000000000000000000000001", B = "B0000000000000000000000000000001", C = "C0000000000000000000000000000001";

        /// <summary>
        /// One child object of the request; the action, the brace-wrapped instance names and the
        /// matrix offset x are given per call.
        /// </summary>
        static string Instance(string action, string child, string names, int x) =>
            "<o action='" + action + "'><a name='OBID'>" + child + "</a><a name='Class'>/Part/Component</a><cadProperties><a name='CadInstanceNames'>" + names + "</a></cadProperties>" + Matrix(x) + "</o>";

        /// <summary>
        /// The parent goes as an existing assembly with PwbCreateNewVersion false.
        /// </summary>
        static string SyncSubParts(string parent, string children) =>
            "<request cadClient='CATIA'><function name='synchronizeSubParts' information='-'><o PwbCreateNewVersion='false'><a name='OBID'>" + parent + "</a><a name='Class'>/Part/Assembly</a></o><children>" + children + "</children></function></request>";

        [Fact]
        public void SynchronizeSubPartsRebuildsTheBomChildrenWithTheirInstances()
        {
            var store = Host.NewStore();
            // The BOM structure setting is on, so the children are read as Part BOM relations with
            // BOM Instance items.
            Host.Setting(store, "UseBomPartStructure", "true");
            // A starts with one Part BOM to B, quantity 1, holding the single instance B.1.
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + A + "'><item_number>P-A</item_number></Item>"
                + "<Item type='Part' action='add' id='" + B + "'><item_number>P-B</item_number></Item><Item type='Part' action='add' id='" + C + "'><item_number>P-C</item_number></Item>"
                + "<Item type='Part BOM' action='add' id='AB000000000000000000000000000001'><source_id>" + A + "</source_id><related_id>" + B + "</related_id><quantity>1</quantity>"
                + "<Relationships><Item type='BOM Instance' action='add'><pwb_cad_instance_name>B.1</pwb_cad_instance_name></Item></Relationships></Item></AML>");

            // B.2 joins the relation to B, whose B.1 goes; C.1 makes a new relation to C.
            XmlElement response = Host.Send(store, SyncSubParts(A, Instance("create", B, "{B.2}", 20) + Instance("create", C, "{C.1}", 30)
                + "<r action='delete'><a name='OBID'>AB000000000000000000000000000001</a><a name='Class'>Part BOM</a><cadProperties><a name='CadInstanceNames'>{B.1}</a></cadProperties></r>"));

            // The response answers the parent A.
            Assert.Equal(A, Host.Value(response, "//function/o/a[@name='OBID']"));
            // The new relation to C has quantity 1, matching its one instance, and the instance
            // carries the matrix for x = 30.
            string toC = Host.Value(Relation(response, "Part BOM", A, C), "a[@name='OBID']");
            Assert.Equal("1", store.getItemById("Part BOM", toC).getProperty("quantity"));
            Assert.Equal("1 0 0 30 0 1 0 0 0 0 1 0 0 0 0 1", Host.Aml(store, "<AML><Item type='BOM Instance' action='get'><source_id>" + toC + "</source_id></Item></AML>").getProperty("pwb_transformation_matrix"));
            // The existing relation to B keeps its id and its quantity 1, because B.2 replaced B.1
            // instead of adding to it.
            Assert.Equal("1", store.getItemById("Part BOM", "AB000000000000000000000000000001").getProperty("quantity"));
            Assert.Equal("B.2", Host.Aml(store, "<AML><Item type='BOM Instance' action='get'><source_id>AB000000000000000000000000000001</source_id></Item></AML>").getProperty("pwb_cad_instance_name"));
        }

        [Fact]
        public void SynchronizeSubPartsTakesADeletedShapeOutOfAMultishapeInfoWithAnEmptyPath()
        {
            var store = Host.NewStore();
            Host.Setting(store, "UseBomPartStructure", "true");
            // A's multishape info holds entries for B.1 and B.2, each followed by three
            // separators, and the BOM to B has quantity 2 with both instances.
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + A + "'><item_number>P-A</item_number><pwb_multishape_info>IN=B.1|||IN=B.2|||</pwb_multishape_info></Item>"
                + "<Item type='Part' action='add' id='" + B + "'><item_number>P-B</item_number></Item>"
                + "<Item type='Part BOM' action='add' id='AB000000000000000000000000000001'><source_id>" + A + "</source_id><related_id>" + B + "</related_id><quantity>2</quantity><Relationships>"
                + "<Item type='BOM Instance' action='add'><pwb_cad_instance_name>B.1</pwb_cad_instance_name></Item><Item type='BOM Instance' action='add'><pwb_cad_instance_name>B.2</pwb_cad_instance_name></Item></Relationships></Item></AML>");

            // Deleting B.1 carries the multishape attributes, which point the change at A as the
            // context part.
            Host.Send(store, SyncSubParts(A, "<r action='delete'><a name='OBID'>AB000000000000000000000000000001</a><a name='Class'>Part BOM</a><cadProperties><a name='CadInstanceNames'>{B.1}</a>"
                + "<a name='Multishape_IsMultishapeNode'>true</a><a name='Multishape_ContextPdmKey'>" + A + "</a><a name='Multishape_ContextPartNumber'>P-A</a><a name='Multishape_ContextPdmClass'>/Part/Assembly</a></cadProperties></r>"));

            // Only the B.2 entry is left, without its trailing separators.
            Assert.Equal("IN=B.2", store.getItemById("Part", A).getProperty("pwb_multishape_info"));
        }

        [Fact]
        public void SynchronizeSubPartsFaultsForAnUnknownParent()
        {
            // C was never added to this fresh store, so the parent lookup fails and the fault
            // carries that message.
            Assert.Contains("Object of type 'Part' does not exist.", Host.Fault(Host.NewStore(), SyncSubParts(C, Instance("create", B, "{B.1}", 10))));
        }
    }
}
