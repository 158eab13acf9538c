/*
 * Each fact builds a small store through Host, sends one CATIA request for a browse function, and
 * checks the XML of the answer. OBIDs are built by Id, which pads a short name with '0' to 32
 * characters. Ids reads them back by trimming the trailing zeros, so expectations can be written
 * as sorted short names such as "AB AC DB". BomStore and PerformanceMultiExpand seed the Part and
 * Part BOM data that most facts share, and the CAD and neighbourhood facts seed their own. Request
 * and PartBom assemble the function, o and r elements that every fact sends.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>
    /// Browsing structures: expand, multiExpand, getConfiguredStructure, customExpand,
    /// customExpandByCusMethod and expandNeighborhood.
    /// </summary>
    public class BrowseStructureTests
    {
        /// <summary>A 32-digit id from a short hex name, e.g. "AB" -> "AB000…0".</summary>
        private static string Id(string name) => name.PadRight(32, '0');

        /// <summary>The short names of the OBIDs of the answer's o or r elements, sorted.</summary>
        private static string Ids(XmlElement response, string tag) =>
            string.Join(" ", response.SelectNodes("//" + tag + "/a[@name='OBID']").Cast<XmlNode>().Select(a => a.InnerText.TrimEnd('0')).OrderBy(n => n));

        /// <summary>
        /// Joins the text of every pdmMessage of the given type with "|", in document order, so a
        /// single message compares equal to its own text and no message gives "".
        /// </summary>
        private static string Messages(XmlElement response, string type) =>
            string.Join("|", response.SelectNodes("//pdmMessage[@type='" + type + "']").Cast<XmlNode>().Select(m => m.InnerText));

        /// <summary>Parts A1 (B1 twice, C1), D1 (B1), B1 (E1), E1 (F1): a tree of three levels under A1.</summary>
        private static Innovator BomStore()
        {
            var store = Host.NewStore();
            string aml = "<AML>";
            // Each part gets id Id(name) and item number "P-" plus its name, so A1 becomes P-A1;
            // that item number is what later answers as related_id.
            foreach (string part in new[] { "A1", "B1", "C1", "D1", "E1", "F1" })
                aml += "<Item type='Part' action='add' id='" + Id(part) + "'><item_number>P-" + part + "</item_number></Item>";
            // Each code XYQ makes relation XY from X1 to Y1 with quantity Q: "DB3" is relation DB
            // from D1 to B1 with quantity 3, and "AB2" gives A1 two of B1. So A1 holds B1 and C1,
            // B1 holds E1, E1 holds F1, and D1 also holds B1.
            foreach (string bom in new[] { "AB2", "AC1", "DB3", "BE4", "EF5" })
                aml += "<Item type='Part BOM' action='add' id='" + Id(bom.Substring(0, 2)) + "'><source_id>" + Id(bom.Substring(0, 1) + "1") + "</source_id><related_id>"
                    + Id(bom.Substring(1, 1) + "1") + "</related_id><quantity>" + bom.Substring(2) + "</quantity></Item>";
            // All items go in one AML batch, with the parts listed before the BOMs that point at
            // them.
            Host.Aml(store, aml + "</AML>");
            return store;
        }

        /// <summary>
        /// attributes is pasted straight after the information attribute inside the function tag,
        /// so it must start with a space, as in " NbNodesPerResponse='0'".
        /// </summary>
        private static string Request(string function, string information, string objects, string attributes = "") =>
            "<request cadClient='CATIA'><function name='" + function + "' information='" + information + "'" + attributes + ">" + objects + "</function></request>";

        /// <summary>
        /// One o for the part, classed /Part/Assembly, with one r asking for Part BOM relations in
        /// the given direction; "RightToLeft" asks where the part is used.
        /// </summary>
        private static string PartBom(string part, string direction = "LeftToRight") =>
            "<o><a name='OBID'>" + Id(part) + "</a><a name='Class'>/Part/Assembly</a><r><a name='Class'>Part BOM</a><a name='Relationship'>" + direction
            + "</a><a name='AdditionalInfo'>*</a></r></o>";

        [Fact]
        public void ExpandAnswersOneLevelLeftToRightAndWhereUsed()
        {
            // One level down from A1 and D1 gives AB, AC and DB. B1 is listed once although both
            // parents hold it, and the requested parts themselves are not listed as o.
            var store = BomStore();
            XmlElement down = Host.Send(store, Request("expand", "-", PartBom("A1") + PartBom("D1")));
            Assert.Equal("AB AC DB", Ids(down, "r"));
            Assert.Equal("B1 C1", Ids(down, "o"));
            // Left is the holding part and Right the held one, here D1 and B1 for DB.
            Assert.Equal(Id("D1"), Host.Value(down, "//r[a[@name='OBID']='" + Id("DB") + "']/a[@name='Left']"));
            Assert.Equal(Id("B1"), Host.Value(down, "//r[a[@name='OBID']='" + Id("DB") + "']/a[@name='Right']"));
            // The quantity seeded by BomStore comes back as a plain attribute of the relation.
            Assert.Equal("2", Host.Value(down, "//r[a[@name='OBID']='" + Id("AB") + "']/a[@name='quantity']"));

            // Where-used of B1 gives AB and DB, and here the objects include B1 itself along with
            // its parents A1 and D1.
            XmlElement up = Host.Send(store, Request("expand", "-", PartBom("B1", "RightToLeft")));
            Assert.Equal("AB DB", Ids(up, "r"));
            Assert.Equal("A1 B1 D1", Ids(up, "o"));
        }

        [Fact]
        public void ExpandOfSeveralObjectsKeepsTheParentLeftWhenALaterOneAsksWhereUsed()
        {
            var store = BomStore();
            // A1 is expanded down and D1 is asked where-used in the same request; AB, found from
            // A1, must still name A1 as Left after the later RightToLeft object is handled.
            XmlElement response = Host.Send(store, Request("expand", "-", PartBom("A1") + PartBom("D1", "RightToLeft")));
            Assert.Equal(Id("A1"), Host.Value(response, "//r[a[@name='OBID']='" + Id("AB") + "']/a[@name='Left']"));
        }

        [Fact]
        public void ExpandOfAMissingObjectAsksToDropItAndABadDirectionAnswersTheObjectAlone()
        {
            var store = BomStore();
            // Part 99 was never stored; the answer carries objectToDelete with the requested id
            // plus an ERROR message rather than failing the request.
            XmlElement missing = Host.Send(store, Request("expand", "-", PartBom("99")));
            Assert.Equal(Id("99"), Host.Value(missing, "//objectToDelete"));
            Assert.Contains("Object of type 'Part' does not exist.", Messages(missing, "ERROR"));

            // An unknown direction is not an error: the answer is an INFORMATION message, the
            // requested part alone, and no relations.
            XmlElement sideways = Host.Send(store, Request("expand", "-", PartBom("A1", "Sideways")));
            Assert.Equal("No item returned from expand.", Messages(sideways, "INFORMATION"));
            Assert.Equal("A1", Ids(sideways, "o"));
            Assert.Equal("", Ids(sideways, "r"));
        }

        [Fact]
        public void ExpandAnswersEachCadRelationItsOwnMatrixAndDescription()
        {
            var store = Host.NewStore();
            // One CAD assembly C holds CAD parts C1 to C3 through CAD Structures E1 to E3.
            string aml = "<AML><Item type='CAD' action='add' id='" + Id("C") + "'><item_number>CTX</item_number><classification>Mechanical/Assembly</classification></Item>";
            // Each spec "n:value" makes part Cn and relation En; "1:40" writes a matrix whose
            // fifteenth number is 40 and the description "at 40", while "3:" leaves both fields
            // off.
            foreach (var part in new[] { "1:40", "2:7", "3:" }.Select(p => p.Split(':')))
                aml += "<Item type='CAD' action='add' id='" + Id("C" + part[0]) + "'><item_number>CP" + part[0] + "</item_number><classification>Mechanical/Part</classification></Item>"
                    + "<Item type='CAD Structure' action='add' id='" + Id("E" + part[0]) + "'><source_id>" + Id("C") + "</source_id><related_id>" + Id("C" + part[0]) + "</related_id>" + (part[1] == "" ? ""
                    : "<pwb_transformation_matrix>1 0 0 0 0 1 0 0 0 0 1 0 0 0 " + part[1] + " 1</pwb_transformation_matrix><pwb_cad_instance_description>at " + part[1] + "</pwb_cad_instance_description>") + "</Item>";
            Host.Aml(store, aml + "</AML>");
            XmlElement response = Host.Send(store, Request("expand", "-", "<o><a name='OBID'>" + Id("C") + "</a><a name='Class'>/CAD/Mechanical/Assembly</a><r><a name='Class'>CAD Structure</a><a name='Relationship'>LeftToRight</a><a name='AdditionalInfo'>*</a></r></o>"));
            // Gathers, for one relation, its CadMatrix43 and CadInstanceDescription values in
            // document order. For E1 the expected "40 at 40" shows CadMatrix43 answering the 40
            // stored in the matrix, and E3 answers nothing.
            string Values(string relation) => string.Join(" ", response.SelectNodes("//r[a[@name='OBID']='" + Id(relation) + "']//v[@name='CadMatrix43' or @name='CadInstanceDescription']").Cast<XmlNode>().Select(v => v.InnerText));
            Assert.Equal(new[] { "40 at 40", "7 at 7", "" }, new[] { Values("E1"), Values("E2"), Values("E3") });
        }

        [Fact]
        public void ExpandReportsTheErrorOfTheCustomMultiLevelExpandMethod()
        {
            var store = BomStore();
            // With CustomMethod_MultiLevelExpand naming a method, a plain expand still reaches
            // that method.
            Host.Setting(store, "CustomMethod_MultiLevelExpand", "NoStructure");
            Host.Method(store, "NoStructure", "return this.getInnovator().newError(\"No structure today.\");");
            XmlElement response = Host.Send(store, Request("expand", "-", PartBom("A1")));
            // The error the method returns reaches the client as an ERROR message, not as a fault.
            Assert.Contains("No structure today.", Messages(response, "ERROR"));
        }

        [Fact]
        public void MultiExpandAnswersTheWholeTreeAndFaultsOnAMissingObject()
        {
            var store = BomStore();
            // ExpandLevels=3 covers the three levels A1, B1, E1, F1; NbNodesPerResponse '0' puts
            // no node limit on this answer, and D1 and DB are not reached going down from A1.
            XmlElement response = Host.Send(store, Request("multiExpand", "ExpandLevels=3", PartBom("A1"), " NbNodesPerResponse='0'"));
            Assert.Equal("AB AC BE EF", Ids(response, "r"));
            Assert.Equal("B1 C1 E1 F1", Ids(response, "o"));
            Assert.Equal(Id("F1"), Host.Value(response, "//r[a[@name='OBID']='" + Id("EF") + "']/a[@name='Right']"));

            // Unlike expand, which answers a missing part with objectToDelete, multiExpand of a
            // missing part fails the whole request.
            Assert.Contains("Object of type 'Part' does not exist.", Host.Fault(store, Request("multiExpand", "ExpandLevels=3", PartBom("99"))));
        }

        [Fact]
        public void MultiExpandStopsOnceItHasNbNodesPerResponse()
        {
            var store = BomStore();
            Host.Setting(store, "UsePerformanceExpandMethod", "1");
            Host.Setting(store, "MultiExpandChunkSize", "1");
            // With performance method 1, chunks of one node and NbNodesPerResponse 2, the answer
            // stops after the first two relations, AB and AC, without BE or EF.
            XmlElement response = Host.Send(store, Request("multiExpand", "-", PartBom("A1"), " NbNodesPerResponse='2'"));
            Assert.Equal("AB AC", Ids(response, "r"));
        }

        /// <summary>
        /// The Part BOMs "XY[:E]" (X1 holds Y1, one instance each, under expression E: N or M is NOT and
        /// fails, P is NOP and holds, X is NOT over the subexpression N; O is OR of a rank range, which
        /// variant V lacks, and of V's option Red; R is AND of that rank range and X), answered by a
        /// PwbGetPartBomRecursively that returns them all, and multiExpand of A1 with the performance
        /// expand method 3 and the variant V.
        /// </summary>
        private static XmlElement PerformanceMultiExpand(params string[] boms)
        {
            var store = Host.NewStore();
            // Method 3 is the setting under which the answer comes from the
            // PwbGetPartBomRecursively method added below.
            Host.Setting(store, "UsePerformanceExpandMethod", "3");
            // The method returns every Part BOM in the store, not only those under A1, so the
            // filtering the facts below expect comes from the expressions and from which parents
            // are kept.
            string aml = "<AML><Item type='Method' action='add'><name>PwbGetPartBomRecursively</name><PwbConfigurationItemName>Configuration</PwbConfigurationItemName>"
                + "<method_code><![CDATA[return this.getInnovator().applyAML(\"<AML><Item type='Part BOM' action='get'/></AML>\");]]></method_code></Item>";
            // Expression letter L gets id Id("F"+L) and its operation from after the colon, so
            // "R:AND" is an AND stored under the padded id "FR".
            foreach (string expression in new[] { "N:NOT", "M:NOT", "P:NOP", "X:NOT", "O:OR", "R:AND" })
                aml += "<Item type='TS_ConfigurationExpression' action='add' id='" + Id("F" + expression[0]) + "'><ts_operation>" + expression.Substring(2) + "</ts_operation></Item>";
            // Variant V holds the option Red, whose id comes from "E", through a TS_PVOption.
            aml += "<Item type='TS_Option' action='add' id='" + Id("E") + "'><ts_name>Red</ts_name></Item><Item type='TS_ProductVariant' action='add'><ts_name>V</ts_name><Relationships>"
                + "<Item type='TS_PVOption' action='add'><related_id>" + Id("E") + "</related_id></Item></Relationships></Item>"
                + "<Item type='TS_BOMConfiguration' action='add' id='" + Id("C1") + "'><classification>Rank Range</classification><ts_rank_from>5</ts_rank_from></Item>"
                + "<Item type='TS_BOMConfiguration' action='add' id='" + Id("C2") + "'><classification>Option</classification><ts_option>" + Id("E") + "</ts_option></Item>";
            // "XN" makes N a subexpression of X, and "RX" makes X a subexpression of R, so R nests
            // NOT over N.
            foreach (string subexpression in new[] { "XN", "RX" })
                aml += "<Item type='TS_Subexpression' action='add'><source_id>" + Id("F" + subexpression[0]) + "</source_id><related_id>" + Id("F" + subexpression[1]) + "</related_id></Item>";
            // O combines C1 and C2, and R combines C1 with its subexpression X.
            foreach (string config in new[] { "OC1", "OC2", "RC1" })
                aml += "<Item type='TS_ConfExprBOMConfig' action='add'><source_id>" + Id("F" + config[0]) + "</source_id><related_id>" + Id(config.Substring(1)) + "</related_id></Item>";
            // The distinct first two letters of the codes become parts, so "AB:N" and "AC" give
            // A1, B1 and C1; a part named by several codes is added once.
            foreach (char part in string.Concat(boms.Select(b => b.Substring(0, 2))).Distinct())
                aml += "<Item type='Part' action='add' id='" + Id(part + "1") + "'><item_number>P-" + part + "</item_number></Item>";
            // bom[3] is the expression letter after the colon, so "AB:N" puts relation AB under
            // expression N, and a bare "AE" has none. Each relation also gets one BOM Instance
            // named after its code, such as AB.1.
            foreach (string bom in boms)
                aml += "<Item type='Part BOM' action='add' id='" + Id(bom.Substring(0, 2)) + "'><source_id>" + Id(bom.Substring(0, 1) + "1") + "</source_id><related_id>" + Id(bom.Substring(1, 1) + "1") + "</related_id>"
                    + (bom.Length > 2 ? "<ts_configuration_expression>" + Id("F" + bom[3]) + "</ts_configuration_expression>" : "")
                    + "<Relationships><Item type='BOM Instance' action='add'><pwb_cad_instance_name>" + bom.Substring(0, 2) + ".1</pwb_cad_instance_name></Item></Relationships></Item>";
            Host.Aml(store, aml + "</AML>");
            // AdditionalInfo 'V' selects the product variant, and NbNodesPerResponse 0 puts no
            // node limit on the answer.
            return Host.Send(store, Request("multiExpand", "-", "<o><a name='OBID'>" + Id("A1") + "</a><a name='Class'>/Part/Assembly</a><r><a name='Class'>Part BOM</a><a name='Relationship'>LeftToRight</a>"
                + "<a name='AdditionalInfo'>V</a></r></o>", " NbNodesPerResponse='0'"));
        }

        [Fact]
        public void PerformanceMultiExpandKeepsEachRelationOfAParentWhoseExpressionHolds()
        {
            // A1 holds C1 and D1 under one expression that holds, and B1 and E1 under two that fail.
            XmlElement response = PerformanceMultiExpand("AB:N", "AC:P", "AD:P", "AE:M");
            // The expected set is sorted by Ids, so the order of the relations in the answer is
            // not checked.
            Assert.Equal("AC AD", Ids(response, "r"));
        }

        [Fact]
        public void PerformanceMultiExpandCombinesTheConfigurationsAndSubexpressionsOfAnExpressionByItsOperation()
        {
            // B1 holds under O by the option after the failing rank range, C1 under X as the negated N;
            // D1 fails under R by its own rank range beside the holding X.
            XmlElement response = PerformanceMultiExpand("AB:O", "AC:X", "AD:R", "AE");
            // AE carries no expression and is kept as it stands.
            Assert.Equal("AB AC AE", Ids(response, "r"));
        }

        [Fact]
        public void PerformanceMultiExpandDropsTheWholeSubtreeBelowAFailingRelationAndNoOther()
        {
            // A1 holds B1 under a failing expression and C1; below B1 are E1 and F1.
            XmlElement response = PerformanceMultiExpand("AB:N", "AC", "BE", "EF");
            // BE and EF have no expression of their own, yet they go with AB.
            Assert.Equal("AC", Ids(response, "r"));
        }

        [Fact]
        public void GetConfiguredStructureAnswersTheTreeWithTheNamedAttributes()
        {
            var store = BomStore();
            // The information attribute names the attributes to answer: "quantity" brings quantity
            // back, 4 on BE, and leaves created_on out. The whole tree under A1 comes back without
            // any ExpandLevels.
            XmlElement response = Host.Send(store, Request("getConfiguredStructure", "quantity", PartBom("A1")));
            Assert.Equal("AB AC BE EF", Ids(response, "r"));
            Assert.Equal("4", Host.Value(response, "//r[a[@name='OBID']='" + Id("BE") + "']/a[@name='quantity']"));
            Assert.Null(Host.Value(response, "//r/a[@name='created_on']"));
            // The four Part items are B1, C1, E1 and F1, and the four relations are AB, AC, BE and
            // EF; A1 itself is not counted.
            Assert.Equal("Expanded 4 Part items and 4 Part BOM relations.", Messages(response, "INFORMATION"));

            // A where-used request gives no relations and an INFORMATION message, not an error.
            XmlElement whereUsed = Host.Send(store, Request("getConfiguredStructure", "quantity", PartBom("B1", "RightToLeft")));
            Assert.Equal("No item returned from multi expand.", Messages(whereUsed, "INFORMATION"));
            Assert.Equal("", Ids(whereUsed, "r"));
        }

        [Fact]
        public void CustomExpandAnswersEachPartWithItsNewestPartCadAndThatCad()
        {
            var store = BomStore();
            // A1 links to two generations of DOC-1: CA1 (generation 1, not current) through EC1,
            // and CA2 (generation 2, config_id CA1) through EC2. B1 links to CB1 through EC3.
            Host.Aml(store, "<AML>"
                + "<Item type='CAD' action='add' id='" + Id("CA1") + "'><item_number>DOC-1</item_number><generation>1</generation><is_current>0</is_current></Item>"
                + "<Item type='CAD' action='add' id='" + Id("CA2") + "'><item_number>DOC-1</item_number><config_id>" + Id("CA1") + "</config_id><generation>2</generation></Item>"
                + "<Item type='CAD' action='add' id='" + Id("CB1") + "'><item_number>DOC-2</item_number></Item>"
                + "<Item type='Part CAD' action='add' id='" + Id("EC2") + "'><source_id>" + Id("A1") + "</source_id><related_id>" + Id("CA2") + "</related_id></Item>"
                + "<Item type='Part CAD' action='add' id='" + Id("EC1") + "'><source_id>" + Id("A1") + "</source_id><related_id>" + Id("CA1") + "</related_id></Item>"
                + "<Item type='Part CAD' action='add' id='" + Id("EC3") + "'><source_id>" + Id("B1") + "</source_id><related_id>" + Id("CB1") + "</related_id></Item></AML>");
            string part = "<o><a name='OBID'>{0}</a><a name='Class'>/Part/Assembly</a></o>";
            XmlElement response = Host.Send(store, Request("customExpand", "-", string.Format(part, Id("A1")) + string.Format(part, Id("B1"))));

            // Takes the o and r elements directly under function in document order as "name:short
            // id". The expected array checks which nodes appear, and that each part is followed by
            // its Part CAD and then that CAD.
            var nodes = response.SelectNodes("//function/*[self::o or self::r]").Cast<XmlElement>()
                .Select(e => e.Name + ":" + Host.Value(e, "a[@name='OBID']").TrimEnd('0')).ToArray();
            Assert.Equal(new[] { "o:A1", "r:EC2", "o:CA2", "o:B1", "r:EC3", "o:CB1" }, nodes);

            // C1 has no Part CAD, and the whole request is expected to fail rather than answer C1
            // alone.
            Assert.Contains("Object of type 'Part CAD' does not exist.", Host.Fault(store, Request("customExpand", "-", string.Format(part, Id("C1")))));
        }

        [Fact]
        public void CustomExpandByCusMethodAnswersTheRelationsTheMethodReturnsOnce()
        {
            var store = BomStore();
            // ChildBoms returns the Part BOMs whose source_id is the id of the item it runs on,
            // which is one level down.
            Host.Method(store, "ChildBoms", "return this.getInnovator().applyAML(\"<AML><Item type='Part BOM' action='get'><source_id>\" + this.getID() + \"</source_id></Item></AML>\");");
            // The method name goes in information. C1 has no BOMs and adds nothing, and B1,
            // reached from both A1 and D1, is answered once as o.
            XmlElement response = Host.Send(store, Request("customExpandByCusMethod", "ChildBoms", PartBom("A1") + PartBom("D1") + PartBom("C1")));
            Assert.Equal("AB AC DB", Ids(response, "r"));
            Assert.Equal("B1 C1", Ids(response, "o"));
            Assert.Equal(Id("B1"), Host.Value(response, "//r[a[@name='OBID']='" + Id("DB") + "']/a[@name='Right']"));
            // related_id comes back as the held part's item number, P-B1, while Right keeps its
            // id.
            Assert.Equal("P-B1", Host.Value(response, "//r[a[@name='OBID']='" + Id("DB") + "']/a[@name='related_id']"));

            // An unknown method name fails the request, with ItemNotFoundException in the fault
            // text.
            Assert.Contains("ItemNotFoundException", Host.Fault(store, Request("customExpandByCusMethod", "NoSuchMethod", PartBom("A1"))));
        }

        [Fact]
        public void ExpandNeighborhoodKeepsThePartsWithinTheClearanceOfTheChosenPart()
        {
            // Four equal 10x10x10 parts placed along x at 0, 12, 30 and 60 under one CAD assembly.
            var store = Host.NewStore();
            string aml = "<AML><Item type='CAD' action='add' id='" + Id("C") + "'><item_number>CTX</item_number><classification>Mechanical/Assembly</classification></Item>";
            // Each "n:x" makes CAD Cn with the box 0..10 on each axis and relation En, whose CAD
            // Instance matrix holds x as its thirteenth number.
            foreach (var part in new[] { "1:0", "2:12", "3:30", "4:60" }.Select(p => p.Split(':')))
                aml += "<Item type='CAD' action='add' id='" + Id("C" + part[0]) + "'><item_number>CP" + part[0] + "</item_number><classification>Mechanical/Part</classification>"
                    + "<x_min>0</x_min><y_min>0</y_min><z_min>0</z_min><x_max>10</x_max><y_max>10</y_max><z_max>10</z_max></Item>"
                    + "<Item type='CAD Structure' action='add' id='" + Id("E" + part[0]) + "'><source_id>" + Id("C") + "</source_id><related_id>" + Id("C" + part[0]) + "</related_id>"
                    + "<Relationships><Item type='CAD Instance' action='add'><name>CP" + part[0] + ".1</name><transformation_matrix>1 0 0 0 0 1 0 0 0 0 1 0 " + part[1] + " 0 0 1</transformation_matrix></Item></Relationships></Item>";
            Host.Aml(store, aml + "</AML>");
            // {0} is the chosen part and {1} the completlyIn flag; the neigbour element, spelled
            // as sent, asks for clearance 25.
            string request = "<o><a name='OBID'>" + Id("C") + "</a><a name='Class'>/CAD/Mechanical/Assembly</a><r><a name='Class'>CAD Structure</a><a name='Relationship'>LeftToRight</a><a name='AdditionalInfo'>*</a></r>"
                + "<neigbour><a name='OBID'>{0}</a><a name='Class'>/CAD/Mechanical/Part</a><a name='clearance'>25</a><a name='completlyIn'>{1}</a></neigbour></o>";

            // With C1 at 0..10 and clearance 25, the reach along x is -25..35. C2 (12..22) and C3
            // (30..40) touch it and C4 (60..70) does not, so C1 to C3 come back, C1 included.
            XmlElement near = Host.Send(store, Request("expandNeighborhood", "-", string.Format(request, Id("C1"), "false")));
            Assert.Equal("E1 E2 E3", Ids(near, "r"));
            Assert.Equal("C1 C2 C3", Ids(near, "o"));

            // With completlyIn true, only parts wholly inside -25..35 stay: C2 does, but C3,
            // reaching to 40, does not.
            XmlElement inside = Host.Send(store, Request("expandNeighborhood", "-", string.Format(request, Id("C1"), "true")));
            Assert.Equal("E1 E2", Ids(inside, "r"));

            // C9 is not under C, so the answer is a WARNING and no relations, not a fault.
            XmlElement elsewhere = Host.Send(store, Request("expandNeighborhood", "-", string.Format(request, Id("C9"), "false")));
            Assert.Contains("was not found under the selected context", Messages(elsewhere, "WARNING"));
            Assert.Equal("", Ids(elsewhere, "r"));
        }

        [Fact]
        public void ExpandNeighborhoodOfAPartAnswersItsNeighboursWhenAPartHasTwoCads()
        {
            // Parts B1 and B2 under A1 at x 0 and 12; B1 has CAD CB, B2 has CAD CC and a second CAD CD.
            var store = Host.NewStore();
            string aml = "<AML><Item type='Part' action='add' id='" + Id("A1") + "'><item_number>P-A1</item_number></Item>";
            // "B1:0:CB" makes part B1, BOM AB1 with an instance at x 0, and CAD CB linked by Part
            // CAD ECB. "B2::CD" has no position, so it adds only CAD CD and Part CAD ECD to the B2
            // made by the entry before it.
            foreach (var part in new[] { "B1:0:CB", "B2:12:CC", "B2::CD" }.Select(p => p.Split(':')))
                aml += (part[1] == "" ? "" : "<Item type='Part' action='add' id='" + Id(part[0]) + "'><item_number>P-" + part[0] + "</item_number></Item>"
                    + "<Item type='Part BOM' action='add' id='" + Id("A" + part[0]) + "'><source_id>" + Id("A1") + "</source_id><related_id>" + Id(part[0]) + "</related_id><Relationships><Item type='BOM Instance' action='add'>"
                    + "<pwb_cad_instance_name>" + part[0] + ".1</pwb_cad_instance_name><pwb_transformation_matrix>1 0 0 0 0 1 0 0 0 0 1 0 " + part[1] + " 0 0 1</pwb_transformation_matrix></Item></Relationships></Item>")
                    + "<Item type='CAD' action='add' id='" + Id(part[2]) + "'><item_number>" + part[2] + "</item_number><classification>Mechanical/Part</classification>"
                    + "<x_min>0</x_min><y_min>0</y_min><z_min>0</z_min><x_max>10</x_max><y_max>10</y_max><z_max>10</z_max></Item>"
                    + "<Item type='Part CAD' action='add' id='" + Id("E" + part[2]) + "'><source_id>" + Id(part[0]) + "</source_id><related_id>" + Id(part[2]) + "</related_id></Item>";
            Host.Aml(store, aml + "</AML>");

            XmlElement response = Host.Send(store, Request("expandNeighborhood", "-", "<o><a name='OBID'>" + Id("A1") + "</a><a name='Class'>/Part/Assembly</a><r><a name='Class'>Part BOM</a><a name='Relationship'>LeftToRight</a>"
                + "<a name='AdditionalInfo'>*</a></r><neigbour><a name='OBID'>" + Id("B1") + "</a><a name='Class'>/Part/Component</a><a name='clearance'>25</a><a name='completlyIn'>false</a></neigbour></o>"));
            // B2 lies 12 along x from B1, within the clearance of 25, so both BOMs come back with
            // the Part CADs ECB and ECC; ECD, B2's second CAD, does not.
            Assert.Equal("AB1 AB2 ECB ECC", Ids(response, "r"));
        }
    }
}
