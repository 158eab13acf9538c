/*
 * Covers two functions that hand a structure to the CAD client. GetPdmStructureForToCatia turns an
 * AML structure from the web client into o nodes for items and r nodes for relations.
 * getFilteredModelsForPartSet finds the CAD models linked to a set of Parts. BomStore and
 * ModelStore seed fresh stores, ToCatia and FilteredModels build the requests, and Ids and
 * Attribute read the response back by OBID. Ids sorts what it collects, so the order in which the
 * server emits nodes is never under test.
 */
using System.Linq;
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>Loading a PDM structure into CAD: GetPdmStructureForToCatia and getFilteredModelsForPartSet.</summary>
    public class LoadIntoCadTests
    {
        private const string Root = "A0000000000000000000000000000001", Child1 = "A0000000000000000000000000000002", Child2 = "A0000000000000000000000000000003";
        private const string Bom1 = "B0000000000000000000000000000001", Bom2 = "B0000000000000000000000000000002";

        /// <summary>
        /// Takes only direct o or r children of function and sorts their OBIDs, so expected arrays
        /// must be written in sorted order.
        /// </summary>
        private static string[] Ids(XmlElement response, string tag) =>
            response.SelectNodes("function/" + tag + "/a[@name='OBID']").Cast<XmlNode>().Select(n => n.InnerText).OrderBy(n => n).ToArray();

        /// <summary>
        /// Reads one named attribute of the node with that OBID; on r nodes Left and Right hold the
        /// source and target ids.
        /// </summary>
        private static string Attribute(XmlElement response, string tag, string id, string name) =>
            Host.Value(response, "function/" + tag + "[a[@name='OBID']='" + id + "']/a[@name='" + name + "']");

        /// <summary>
        /// UseAmlAttributes is passed as text; structure is inserted raw into pdmStructure, so an
        /// empty string sends no structure and two Items send two.
        /// </summary>
        private static string ToCatia(string useAmlAttributes, string structure) =>
            "<request cadClient='CATIA'><function name='GetPdmStructureForToCatia' information='-' UseAmlAttributes='" + useAmlAttributes + "'><pdmStructure>"
            + structure + "</pdmStructure></function></request>";

        /// <summary>The Part P-ROOT with the children P-C1 (quantity 1) and P-C2 (quantity 2) over Part BOM.</summary>
        private static Innovator BomStore()
        {
            var store = Host.NewStore();
            // The stored quantities are 1 and 2 and the stored numbers start with 'P-', so answers
            // read from the store can be told from answers read from the request.
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + Root + "'><item_number>P-ROOT</item_number></Item>"
                + "<Item type='Part' action='add' id='" + Child1 + "'><item_number>P-C1</item_number></Item>"
                + "<Item type='Part' action='add' id='" + Child2 + "'><item_number>P-C2</item_number></Item>"
                + "<Item type='Part BOM' action='add' id='" + Bom1 + "'><source_id>" + Root + "</source_id><related_id>" + Child1 + "</related_id><quantity>1</quantity></Item>"
                + "<Item type='Part BOM' action='add' id='" + Bom2 + "'><source_id>" + Root + "</source_id><related_id>" + Child2 + "</related_id><quantity>2</quantity></Item></AML>");
            return store;
        }

        /// <summary>The structure as the web client sends it, with other numbers and quantities than the store holds.</summary>
        private static string BomStructure()
        {
            // Builds one Part BOM with its child Part nested in related_id, in the shape the web
            // client sends.
            string bom(string id, string child, string quantity, string number) =>
                "<Item type='Part BOM' id='" + id + "'><source_id>" + Root + "</source_id><quantity>" + quantity + "</quantity>"
                + "<related_id><Item type='Part' id='" + child + "'><item_number>" + number + "</item_number></Item></related_id></Item>";
            // resolution='Released' on the root shows up as the expandInfo mode and as each
            // relation's PwbExpandMode.
            return "<Item type='Part' id='" + Root + "' resolution='Released'><item_number>AML-ROOT</item_number><Relationships>"
                + bom(Bom1, Child1, "5", "AML-C1") + bom(Bom2, Child2, "6", "AML-C2") + "</Relationships></Item>";
        }

        [Fact]
        public void GetPdmStructureForToCatiaAnswersEachNodeFromTheStoreOrFromTheAml()
        {
            var store = BomStore();
            // The same assertions run with UseAmlAttributes off and on; only the children's
            // item_number and the relation quantity are expected to differ.
            foreach (bool aml in new[] { false, true })
            {
                XmlElement response = Host.Send(store, ToCatia(aml ? "true" : "false", BomStructure()));

                Assert.Equal(Root, Host.Value(response, "function/rootNode/@key"));
                Assert.Equal("Part", Host.Value(response, "function/rootNode/@class"));
                Assert.Equal("Released", Host.Value(response, "function/expandInfo/@mode"));
                Assert.Equal(new[] { Root, Child1, Child2 }, Ids(response, "o"));
                Assert.Equal(new[] { Bom1, Bom2 }, Ids(response, "r"));
                // Bom2 links Root to Child2, so Left is the parent and Right the child.
                Assert.Equal(Root, Attribute(response, "r", Bom2, "Left"));
                Assert.Equal(Child2, Attribute(response, "r", Bom2, "Right"));
                Assert.Equal("Released", Host.Value(response, "function/r[a[@name='OBID']='" + Bom1 + "']/a[@name='PwbInfo']/v[@name='PwbExpandMode']"));
                // The root is always read from the store; the other nodes come from the AML only with UseAmlAttributes.
                Assert.Equal("P-ROOT", Attribute(response, "o", Root, "item_number"));
                // With AML attributes, Child1 shows AML-C1 and Bom2 shows quantity 6 from the
                // request; without them, P-C1 and 2 come from the store.
                Assert.Equal(aml ? "AML-C1" : "P-C1", Attribute(response, "o", Child1, "item_number"));
                Assert.Equal(aml ? "6" : "2", Attribute(response, "r", Bom2, "quantity"));
                // When answered from the store, a relation's related_id carries the child's item
                // number, P-C1, rather than its id; the AML case is not checked.
                if (!aml)
                    Assert.Equal("P-C1", Attribute(response, "r", Bom1, "related_id"));
            }
        }

        [Fact]
        public void GetPdmStructureForToCatiaRefusesAMissingRootAndAnythingButOneStructure()
        {
            var store = BomStore();
            // An unknown root id ends the request as a fault naming type and id, while two
            // structures or none come back as ERROR pdmMessages in a normal response.
            Assert.Contains("Part item with ID A0000000000000000000000000000009 not found !",
                Host.Fault(store, ToCatia("false", "<Item type='Part' id='A0000000000000000000000000000009'/>")));
            Assert.Equal("More than one structure to load in CAD. Please contact your administrator.", Host.Value(Host.Send(store,
                ToCatia("false", "<Item type='Part' id='" + Root + "'/><Item type='Part' id='" + Child1 + "'/>")), "//pdmMessage[@type='ERROR']"));
            Assert.Equal("No structure for loading in CAD. Please contact your administrator.",
                Host.Value(Host.Send(store, ToCatia("false", "")), "//pdmMessage[@type='ERROR']"));
        }

        [Fact]
        public void AStructureSentAsTextWithTwoVersionsOfAModelUsesTheNewestAndWarnsOnce()
        {
            const string assembly = "E0000000000000000000000000000001", older = "E0000000000000000000000000000002", newer = "E0000000000000000000000000000003";
            const string toOlder = "F0000000000000000000000000000001", toNewer = "F0000000000000000000000000000002";
            var store = Host.NewStore();
            // K exists twice: older, no longer current, and newer, generation 2 with config_id
            // pointing at older; the assembly links to both.
            Host.Aml(store, "<AML><Item type='CAD' action='add' id='" + assembly + "'><item_number>R</item_number><classification>Mechanical/Assembly</classification></Item>"
                + "<Item type='CAD' action='add' id='" + older + "'><item_number>K</item_number><classification>Mechanical/Part</classification><is_current>0</is_current></Item>"
                + "<Item type='CAD' action='add' id='" + newer + "'><item_number>K</item_number><classification>Mechanical/Part</classification><config_id>" + older + "</config_id><generation>2</generation></Item>"
                + "<Item type='CAD Structure' action='add' id='" + toOlder + "'><source_id>" + assembly + "</source_id><related_id>" + older + "</related_id></Item>"
                + "<Item type='CAD Structure' action='add' id='" + toNewer + "'><source_id>" + assembly + "</source_id><related_id>" + newer + "</related_id></Item></AML>");
            string structure = "<Item type='CAD' id='" + assembly + "' resolution='Released'><Relationships>"
                + "<Item type='CAD Structure' id='" + toOlder + "'><related_id><Item type='CAD' id='" + older + "'/></related_id></Item>"
                + "<Item type='CAD Structure' id='" + toNewer + "'><related_id><Item type='CAD' id='" + newer + "'/></related_id></Item></Relationships></Item>";

            // The structure is escaped so that it reaches pdmStructure as text rather than as
            // child elements, and it must still be read as the same structure.
            XmlElement response = Host.Send(store, ToCatia("false", structure.Replace("<", "&lt;").Replace(">", "&gt;")));

            // Both versions stay as o nodes, but the relation to older gets Right redirected to
            // newer, keeps older as PwbAsSavedId and switches to Current; the other relation keeps
            // Released.
            Assert.Equal(new[] { assembly, older, newer }, Ids(response, "o"));
            Assert.Equal(newer, Attribute(response, "r", toOlder, "Right"));
            string info = "function/r[a[@name='OBID']='{0}']/a[@name='PwbInfo']/v[@name='{1}']";
            Assert.Equal(older, Host.Value(response, string.Format(info, toOlder, "PwbAsSavedId")));
            Assert.Equal("Current", Host.Value(response, string.Format(info, toOlder, "PwbExpandMode")));
            Assert.Equal("Released", Host.Value(response, string.Format(info, toNewer, "PwbExpandMode")));
            // Only one warning is expected, even though two relations lead into K's versions.
            Assert.Equal(new[] { "Structure uses multiple versions of K. Using most recent version A.2." },
                response.SelectNodes("//pdmMessage[@type='WARNING']").Cast<XmlNode>().Select(n => n.InnerText));
        }

        private const string Part1 = "A0000000000000000000000000000011", Part2 = "A0000000000000000000000000000012", Part3 = "A0000000000000000000000000000013";
        private const string Cad1New = "C0000000000000000000000000000010", Cad1 = "C0000000000000000000000000000011", Cad2 = "C0000000000000000000000000000012", Light2 = "C0000000000000000000000000000013", Cad3 = "C0000000000000000000000000000014";
        /// <summary>
        /// Missing is a Part id that is never added to any store.
        /// </summary>
        private const string Missing = "A0000000000000000000000000000099";

        /// <summary>
        /// Parts 1 to 3 with their CAD models over Part CAD: Part 1 has Cad1, generation 1 of C1 whose
        /// generation 2 is Cad1New; Part 2 has Cad2 and Light2 (a 3D class of another representation
        /// type); Part 3 has Cad3; the representation type is pwb_rep_type; the expand path is the
        /// given UsePerformanceExpandMethod.
        /// </summary>
        private static Innovator ModelStore(string expandMethod)
        {
            var store = Host.NewStore();
            // Each Part CAD id is the CAD id with its first character replaced by D, so tests
            // derive it with "D" + id.Substring(1).
            string cad(string id, string number, string classification, string repType, string part) =>
                "<Item type='CAD' action='add' id='" + id + "'><item_number>" + number + "</item_number><classification>" + classification + "</classification><pwb_rep_type>" + repType + "</pwb_rep_type></Item>"
                + "<Item type='Part CAD' action='add' id='D" + id.Substring(1) + "'><source_id>" + part + "</source_id><related_id>" + id + "</related_id></Item>";
            // Cad1 is set to not current after being added, and Cad1New becomes its generation 2;
            // no Part CAD row points at Cad1New.
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + Part1 + "'><item_number>P1</item_number></Item>"
                + "<Item type='Part' action='add' id='" + Part2 + "'><item_number>P2</item_number></Item>"
                + "<Item type='Part' action='add' id='" + Part3 + "'><item_number>P3</item_number></Item>"
                + cad(Cad1, "C1", "Mechanical/Part", "CAD_3D", Part1) + cad(Cad2, "C2", "Mechanical/Assembly", "CAD_3D", Part2)
                + cad(Light2, "L2", "Mechanical/Part", "CAD_LIGHT", Part2) + cad(Cad3, "C3", "Mechanical/Part", "CAD_3D", Part3)
                + "<Item type='CAD' action='edit' id='" + Cad1 + "'><is_current>0</is_current></Item><Item type='CAD' action='add' id='" + Cad1New + "'><item_number>C1</item_number>"
                + "<classification>Mechanical/Part</classification><pwb_rep_type>CAD_3D</pwb_rep_type><config_id>" + Cad1 + "</config_id><generation>2</generation></Item></AML>");
            // RepTypeAttribute names the property compared for representation type; Light2 carries
            // CAD_LIGHT and is left out unless the request says ignoreRepType.
            Host.Setting(store, "RepTypeAttribute", "pwb_rep_type");
            // The two expand paths, '1' and '2', are each exercised by the tests below.
            Host.Setting(store, "UsePerformanceExpandMethod", expandMethod);
            return store;
        }

        /// <summary>
        /// filter='*' and the Part class are fixed; information carries '-' or a flag such as
        /// ignoreRepType.
        /// </summary>
        private static string FilteredModels(string information, params string[] parts) =>
            "<request cadClient='CATIA'><function name='getFilteredModelsForPartSet' information='" + information + "'><partToFileInfo filter='*'><partToFilePdmTreeInfo>"
            + string.Concat(parts.Select(p => "<o><a name='OBID'>" + p + "</a><a name='Class'>Part</a></o>")) + "</partToFilePdmTreeInfo></partToFileInfo></function></request>";

        /// <summary>The built-in SQL answers each Part's newest CAD generation, Cad1New for the link of Part 1 to Cad1.</summary>
        [Fact]
        public void GetFilteredModelsAnswersTheNewestModelsOfThePartsOnBothExpandPaths()
        {
            // Both expand paths must give the same answer.
            foreach (string expandMethod in new[] { "1", "2" })
            {
                var store = ModelStore(expandMethod);
                // Missing does not fail the request as long as other parts exist; Part3 is not
                // asked for.
                XmlElement response = Host.Send(store, FilteredModels("-", Part1, Part2, Missing));

                // Part 1's row still links to Cad1, but its Right comes back as Cad1New: the
                // relation keeps its own id while the model is the newest generation.
                Assert.Equal(new[] { Cad1New, Cad2 }, Ids(response, "o"));
                Assert.Equal(new[] { "D" + Cad1.Substring(1), "D" + Cad2.Substring(1) }, Ids(response, "r"));
                Assert.Equal(Cad1New, Attribute(response, "r", "D" + Cad1.Substring(1), "Right"));
                Assert.Equal(Part2, Attribute(response, "r", "D" + Cad2.Substring(1), "Left"));

                // With ignoreRepType, the CAD_LIGHT model of Part 2 is returned too.
                Assert.Equal(new[] { Cad1New, Cad2, Light2 }, Ids(Host.Send(store, FilteredModels("ignoreRepType", Part1, Part2)), "o"));
            }
        }

        /// <summary>The rows of the Method that CustomMethod_GetFilteredModelsForParts names replace the built-in SQL: Part 1 keeps Cad1.</summary>
        [Fact]
        public void GetFilteredModelsTakesThePartCadRowsFromTheMethodThatTheSettingNames()
        {
            var store = ModelStore("1");
            // The SQL returns related_id as expanded_id, so no newer generation replaces it and
            // Part 1 keeps Cad1; PartIds follows IN, so it arrives as a parenthesised id list.
            Host.Method(store, "PartCads", "return this.getInnovator().applySQL(\"SELECT source_id, id, related_id, related_id expanded_id FROM [PART_CAD] WHERE source_id IN \" + this.getProperty(\"PartIds\"));");
            // Naming the Method here replaces the built-in query for this store.
            Host.Setting(store, "CustomMethod_GetFilteredModelsForParts", "PartCads");
            Assert.Equal(new[] { Cad1, Cad3 }, Ids(Host.Send(store, FilteredModels("-", Part1, Part3)), "o"));
        }

        [Fact]
        public void GetFilteredModelsFaultsWhenNoneOfThePartsExists()
        {
            // When no requested Part exists the request faults, and the two expand paths word the
            // fault differently.
            Assert.Contains("Object to be loaded does not exist.", Host.Fault(ModelStore("1"), FilteredModels("-", Missing)));
            Assert.Contains("No items of type 'Part' found.", Host.Fault(ModelStore("2"), FilteredModels("-", Missing)));
        }
    }
}
