/*
 * Tests how a CAD structure is synchronized into a Part BOM, and how the two sync look-ups map
 * CADs to Parts and Parts to CADs. Each test builds a fresh store with Store and posts a CATIA
 * request, built by SyncStruc or Objects, through Host.Send. It then reads the XML answer with
 * Messages or Ids and checks the stored items again through AML. The settings and server methods
 * registered on the store before sending decide which path is taken: the built-in BOM sync, a
 * custom sync method, or look-up methods that answer the Parts or CADs.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>The CAD structure into the Part BOM: syncStrucFileToPart and the two look-ups for it.</summary>
    public class CadToBomTests
    {
        /// <summary>
        /// Fixed 32-character ids let answers be matched exactly. The P and C ids differ only in
        /// their last character, and Ids relies on that when it trims each id to that character.
        /// </summary>
        private const string P1 = "A0000000000000000000000000000001", P2 = "A0000000000000000000000000000002",
            P3 = "A0000000000000000000000000000003", P4 = "A0000000000000000000000000000004",
            C1 = "C0000000000000000000000000000001", C2 = "C0000000000000000000000000000002",
            C3 = "C0000000000000000000000000000003", C4 = "C0000000000000000000000000000004";

        /// <summary>
        /// Builds a 16-value matrix that differs only in its fourth value, so every instance in the
        /// fixture can be told apart by its matrix; Matrix(1) gives "1 0 0 1 0 1 0 0 0 0 1 0 0 0 0
        /// 1".
        /// </summary>
        private static string Matrix(int x) => "1 0 0 " + x + " 0 1 0 0 0 0 1 0 0 0 0 1";

        /// <summary>
        /// Parts P-1..P-4 and CADs C-1..C-4; Part CAD P-n to C-n for n = 1..3 (C-4 has no Part).
        /// CAD C-1 holds C-2 (instances C-2.1 and C-2.2) and C-3 (instance C-3.1); the BOM of P-1 holds
        /// P-2 (instance C-2.1 at another place) and P-4 (instance P-4.1), each with quantity 1.
        /// </summary>
        private static Innovator Store()
        {
            var store = Host.NewStore();
            string aml = "<AML>";
            // Each pass adds Part P-n and CAD C-n with ids ending in n. The Part CAD link is left
            // out for n = 4, so C-4 has no Part.
            foreach (string n in new[] { "1", "2", "3", "4" })
                aml += "<Item type='Part' action='add' id='A000000000000000000000000000000" + n + "'><item_number>P-" + n + "</item_number></Item>"
                    + "<Item type='CAD' action='add' id='C000000000000000000000000000000" + n + "'><item_number>C-" + n + "</item_number><classification>Mechanical/Part</classification></Item>"
                    + (n == "4" ? "" : "<Item type='Part CAD' action='add'><source_id>A000000000000000000000000000000" + n + "</source_id><related_id>C000000000000000000000000000000" + n + "</related_id></Item>");
            // The whole fixture goes in as one AML batch: the two CAD Structure rows from C-1 with
            // their instances, then the two Part BOM rows of P-1. Only the P-4 row gets a fixed
            // id, because a test expects that id to be reported as the relation to delete.
            Host.Aml(store, aml + CadStructure(C2, CadInstance("C-2.1", 1) + CadInstance("C-2.2", 2)) + CadStructure(C3, CadInstance("C-3.1", 3))
                + "<Item type='Part BOM' action='add'><source_id>" + P1 + "</source_id><related_id>" + P2 + "</related_id><quantity>1</quantity><Relationships>"
                + BomInstance("C-2.1", 0) + "</Relationships></Item>"
                + "<Item type='Part BOM' action='add' id='B0000000000000000000000000000004'><source_id>" + P1 + "</source_id><related_id>" + P4 + "</related_id><quantity>1</quantity><Relationships>"
                + BomInstance("P-4.1", 4) + "</Relationships></Item></AML>");
            return store;
        }

        /// <summary>
        /// One CAD Structure row from C-1 to the given child. The given CAD Instance rows are
        /// nested under Relationships, so they are added together with the row.
        /// </summary>
        private static string CadStructure(string child, string instances) =>
            "<Item type='CAD Structure' action='add'><source_id>" + C1 + "</source_id><related_id>" + child + "</related_id><classification>Structure</classification><Relationships>"
            + instances + "</Relationships></Item>";

        /// <summary>
        /// The CAD Instance fields (name, matrix, description) are the ones BomInstance writes
        /// again under pwb_ names, and the sync test compares those after syncing.
        /// </summary>
        private static string CadInstance(string name, int x) =>
            "<Item type='CAD Instance' action='add'><name>" + name + "</name><transformation_matrix>" + Matrix(x) + "</transformation_matrix><description>D</description></Item>";

        /// <summary>
        /// Same values as CadInstance, so a BOM row can start out matching or differing from the
        /// CAD row; C-2.1 is given Matrix(0) here against Matrix(1) in the CAD structure.
        /// </summary>
        private static string BomInstance(string name, int x) =>
            "<Item type='BOM Instance' action='add'><pwb_cad_instance_name>" + name + "</pwb_cad_instance_name><pwb_transformation_matrix>" + Matrix(x) + "</pwb_transformation_matrix><pwb_cad_instance_description>D</pwb_cad_instance_description></Item>";

        /// <summary>
        /// Wraps the given objects in a syncStrucFileToPart request from a CATIA client.
        /// </summary>
        private static string SyncStruc(string o) => "<request cadClient='CATIA'><function name='syncStrucFileToPart' information='-'>" + o + "</function></request>";

        /// <summary>
        /// One CAD object with its id in OBID and the class path; pwbCreateNewVersion is False for
        /// every object built here.
        /// </summary>
        private static string Cad(string id) => "<o pwbCreateNewVersion='False'><a name='Class'>/CAD/Mechanical/Part</a><a name='OBID'>" + id + "</a><a name='NodeType'>OBJECT</a></o>";

        /// <summary>
        /// Collects the text of every pdmMessage of the given type anywhere in the answer, in
        /// document order, so a test can compare the whole list of messages at once.
        /// </summary>
        private static string[] Messages(XmlElement response, string type) =>
            response.SelectNodes("//pdmMessage[@type='" + type + "']").Cast<XmlNode>().Select(n => n.InnerText).ToArray();

        [Fact]
        public void SyncStrucFileToPartAddsRemovesAndUpdatesTheBomOfThePart()
        {
            var store = Store();
            // The built-in sync is checked with UseBomPartStructure turned on before C-1 is sent.
            Host.Setting(store, "UseBomPartStructure", "true");
            XmlElement response = Host.Send(store, SyncStruc(Cad(C1)));

            // Exactly one information message is expected, and it names the top CAD by its item
            // number.
            Assert.Equal(new[] { "Synchronized the BOM structure for C-1" }, Messages(response, "INFORMATION"));
            // P-4 has no CAD under C-1, so its Part BOM row, the one with the fixed id, is
            // reported as the relation to delete.
            Assert.Equal("B0000000000000000000000000000004", Host.Value(response, "//relationToDelete"));
            Item bom = Host.Aml(store, "<AML><Item type='Part BOM' action='get'><source_id>" + P1 + "</source_id></Item></AML>");
            // C-1 holds two instances of C-2 and one of C-3. So the BOM of P-1 becomes P-2 with
            // quantity 2 (it was 1) plus a new row P-3 with quantity 1. The strings are sorted so
            // the order of the rows does not matter.
            Assert.Equal(new[] { P2 + "=2", P3 + "=1" }, Enumerable.Range(0, bom.getItemCount()).Select(i => bom.getItemByIndex(i))
                .Select(r => r.getProperty("related_id") + "=" + r.getProperty("quantity")).OrderBy(s => s).ToArray());
            Item instances = Host.Aml(store, "<AML><Item type='BOM Instance' action='get'/></AML>");
            // All BOM Instances in the store. P-4.1 is gone along with its row, C-2.1 now has
            // Matrix(1) instead of Matrix(0), and C-2.2 and C-3.1 are new.
            Assert.Equal(new[] { "C-2.1=" + Matrix(1), "C-2.2=" + Matrix(2), "C-3.1=" + Matrix(3) }, Enumerable.Range(0, instances.getItemCount()).Select(i => instances.getItemByIndex(i))
                .Select(r => r.getProperty("pwb_cad_instance_name") + "=" + r.getProperty("pwb_transformation_matrix")).OrderBy(s => s).ToArray());
        }

        [Fact]
        public void SyncStrucFileToPartCallsTheCustomMethodInstead()
        {
            var store = Store();
            // The setting names the server method that the sync is handed to.
            Host.Setting(store, "CustomMethod_SyncCadToBom", "SyncCadToBom");
            // The method echoes the Type, Classification and Id it is given as its InfoMessages,
            // so the answer shows what it was passed.
            Host.Method(store, "SyncCadToBom", @"
                Item result = this.getInnovator().newItem(""Method"", ""result"");
                result.setProperty(""InfoMessages"", this.getProperty(""Type"") + "":"" + this.getProperty(""Classification"") + "":"" + this.getProperty(""Id""));
                return result;");
            XmlElement response = Host.Send(store, SyncStruc(Cad(C1)));

            // The method's message comes first, then the usual one. The Classification passed is
            // the stored Mechanical/Part, not the request's /CAD/Mechanical/Part.
            Assert.Equal(new[] { "CAD:Mechanical/Part:" + C1, "Synchronized the BOM structure for C-1" }, Messages(response, "INFORMATION"));
            // P-4's row still has quantity 1, so the BOM was left as it was.
            Assert.Equal("1", Host.Aml(store, "<AML><Item type='Part BOM' action='get'><related_id>" + P4 + "</related_id></Item></AML>").getProperty("quantity"));
        }

        [Fact]
        public void SyncStrucFileToPartReportsEachObjectItCannotSync()
        {
            // Three objects that each fail in a different way: C-4 has no Part CAD link, the FF id
            // is not in the store, and the third names a relation class.
            XmlElement response = Host.Send(Store(), SyncStruc(Cad(C4) + Cad("C00000000000000000000000000000FF")
                + "<o><a name='Class'>Part BOM</a><a name='OBID'>B0000000000000000000000000000004</a></o>"));

            // One error per object, in the order sent, which shows processing went on after each
            // failure.
            Assert.Equal(new[] { "CAD document 'C-4' (A.1) has no corresponding part.", "Item of type 'CAD' does not exist !",
                "SyncStrucCadToBom.PerformAction -> not allowed for relations!" }, Messages(response, "ERROR"));
        }

        /// <summary>
        /// Like SyncStruc, but for any function name and any number of objects, joined in order.
        /// </summary>
        private static string Objects(string function, params string[] os) =>
            "<request cadClient='CATIA'><function name='" + function + "' information='-'>" + string.Concat(os) + "</function></request>";

        /// <summary>
        /// Every id in the fixture has 32 characters, so Substring(31) keeps only the last one: for
        /// P2 it gives "2". Matches are joined with spaces in document order. The XPath must select
        /// attributes, or the cast throws.
        /// </summary>
        private static string Ids(XmlElement response, string xpath) =>
            string.Join(" ", response.SelectNodes(xpath).Cast<XmlAttribute>().Select(a => a.Value.Substring(31)));

        [Fact]
        public void SyncForBomGetPartsForCadSetListsThePartsTheMethodAnswers()
        {
            var store = Store();
            // The setting names the server method that answers the Parts of each CAD.
            Host.Setting(store, "SyncToBomGetPartsForCadMethod", "PartsForCad");
            // The first answer Item carries usePart; the Parts follow: P-1 and P-2 for C-1, P-3 for any other CAD.
            Host.Method(store, "PartsForCad", @"
                Innovator inn = this.getInnovator();
                Item result = inn.newItem(""Part"", ""flag"");
                result.setAttribute(""usePart"", this.getAttribute(""istop""));
                foreach (string n in this.getID() == """ + C1 + @""" ? new[] { ""P-1"", ""P-2"" } : new[] { ""P-3"" })
                {
                    Item part = inn.newItem(""Part"", ""get"");
                    part.setProperty(""item_number"", n);
                    result.appendItem(part.apply());
                }
                return result;");
            // C-1 is sent as top (istop 1) and C-2 is not. The method copies istop into usePart,
            // so each t element's usePart equals its istop.
            XmlElement response = Host.Send(store, Objects("syncForBomGetPartsForCadSet",
                "<o><a name='OBID'>" + C1 + "</a><a name='Class'>/CAD/Mechanical/Part</a><a name='istop'>1</a></o>",
                "<o><a name='OBID'>" + C2 + "</a><a name='Class'>/CAD/Mechanical/Part</a><a name='istop'>0</a></o>"));

            // C-1 yields P-1 and P-2, in the order the method appended them.
            Assert.Equal("1 2", Ids(response, "//t[@cadid='" + C1 + "' and @istop='1' and @usePart='1']/p/@partId"));
            // C-2 goes through the method's other branch and gets P-3.
            Assert.Equal("3", Ids(response, "//t[@cadid='" + C2 + "' and @istop='0' and @usePart='0']/p/@partId"));
            // The Parts are also listed as o elements with their item numbers, in the same order
            // as under the t elements.
            Assert.Equal("P-1 P-2 P-3", string.Join(" ", response.SelectNodes("//o/a[@name='item_number']").Cast<XmlNode>().Select(n => n.InnerText)));
        }

        [Fact]
        public void SyncForBomGetPartsForCadSetStopsAtATopCadWithoutPartsAndFaultsOnAnError()
        {
            var store = Store();
            Host.Setting(store, "SyncToBomGetPartsForCadMethod", "PartsForCad");
            // The method answers an error for C-4, and for any other CAD a usePart of 0 with no
            // Parts.
            Host.Method(store, "PartsForCad", @"
                if (this.getID() == """ + C4 + @""") return this.getInnovator().newError(""no parts for C-4"");
                Item result = this.getInnovator().newItem(""Part"", ""flag"");
                result.setAttribute(""usePart"", ""0"");
                return result;");
            string c1 = "<o><a name='OBID'>" + C1 + "</a><a name='Class'>/CAD/Mechanical/Part</a><a name='istop'>1</a></o>";
            XmlElement response = Host.Send(store, Objects("syncForBomGetPartsForCadSet", c1,
                "<o><a name='OBID'>" + C2 + "</a><a name='Class'>/CAD/Mechanical/Part</a><a name='istop'>0</a></o>"));

            // Only one t element comes back, for C-1, the top CAD that got no Parts; C-2, sent
            // after it, is not reported.
            Assert.Equal("1", Ids(response, "//t/@cadid"));
            // An error from the method faults the whole request, even though C-4 is not a top CAD
            // and C-1 comes after it.
            Assert.Contains("no parts for C-4", Host.Fault(store, Objects("syncForBomGetPartsForCadSet",
                "<o><a name='OBID'>" + C4 + "</a><a name='Class'>/CAD/Mechanical/Part</a><a name='istop'>0</a></o>", c1)));
        }

        [Fact]
        public void SyncForBomGetCadsForPartSetListsTheCadsTheMethodAnswersAndSkipsAnError()
        {
            var store = Store();
            Host.Setting(store, "SyncToBomGetCadsForPartMethod", "CadsForPart");
            // The CADs of the Part through Part CAD; an error for P-4.
            Host.Method(store, "CadsForPart", @"
                if (this.getID() == """ + P4 + @""") return this.getInnovator().newError(""no CAD for P-4"");
                Item cads = this.getInnovator().newItem(""CAD"", ""get"");
                Item links = this.getInnovator().newItem(""Part CAD"", ""get"");
                links.setProperty(""source_id"", this.getID());
                cads.setProperty(""id"", links.apply().getProperty(""related_id""));
                return cads.apply();");
            // P-4 goes first, so the error is met before the Parts that succeed.
            XmlElement response = Host.Send(store, Objects("syncForBomGetCadsForPartSet",
                "<o><a name='OBID'>" + P4 + "</a><a name='Class'>Part</a></o>",
                "<o><a name='OBID'>" + P2 + "</a><a name='Class'>Part</a></o>",
                "<o><a name='OBID'>" + P3 + "</a><a name='Class'>Part</a></o>"));

            // Each Part gets a t element in the order sent, the failed P-4 included.
            Assert.Equal("4 2 3", Ids(response, "//t/@partId"));
            // Ids returns an empty string when the XPath matches nothing, so this means P-4's t
            // has no c children.
            Assert.Equal("", Ids(response, "//t[@partId='" + P4 + "']/c/@cadid"));
            Assert.Equal("2", Ids(response, "//t[@partId='" + P2 + "']/c/@cadid"));
            Assert.Equal("3", Ids(response, "//t[@partId='" + P3 + "']/c/@cadid"));
            // Only the CADs that were found are listed as o elements; the error did not end the
            // request.
            Assert.Equal("C-2 C-3", string.Join(" ", response.SelectNodes("//o/a[@name='item_number']").Cast<XmlNode>().Select(n => n.InnerText)));
        }
    }
}
