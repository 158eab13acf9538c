/*
 * Covers three save-side functions: updatePdmFileData, updateSubCmpRels and
 * PreProcessCadStructure. Store builds one assembly with a two-generation child, a screw,
 * instances, a Part and two files. UpdateStore adds attribute mappings and orphan-file deletion on
 * top of Store. The request helpers wrap content in a CATIA function element, and the look-up
 * helpers read relations and instance matrices back from the store. Every test builds its own
 * store, so changes never carry between tests.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class SaveCadDataTests
    {
        /// <summary>
        /// Fixed 32-character ids let the fixture AML and the assertions refer to the same items.
        /// </summary>
        const string Asm = "CA000000000000000000000000000001", Prt1 = "C0000000000000000000000000000001", Prt2 = "C0000000000000000000000000000002";
        const string Screw = "C0000000000000000000000000000003", ToPrt = "E0000000000000000000000000000001", ToScrew = "E0000000000000000000000000000002";
        const string Part = "BB000000000000000000000000000001", File1 = "F0000000000000000000000000000001", File2 = "F0000000000000000000000000000002";
        /// <summary>
        /// Sixteen values, row after row, of a 4x4 matrix. Its last row holds 5 6 7 1, so any copy
        /// of it is easy to tell apart from matrices the update writes.
        /// </summary>
        const string Matrix = "1 0 0 0 0 1 0 0 0 0 1 0 5 6 7 1";

        /// <summary>
        /// An assembly whose CAD structure holds generation 1 of PRT (generation 2 exists) and the
        /// screw, with two CAD instances of PRT; a Part of the assembly; two files.
        /// </summary>
        static Innovator Store()
        {
            var store = Host.NewStore();
            // Prt1 is marked non-current, and Prt2 shares Prt1's config_id as generation 2. That
            // gives updateSubCmpRels a newer generation of PRT to move the relation to. ToPrt
            // carries the instance name and matrix that the moved relation must keep.
            Host.Aml(store, "<AML>"
                + "<Item type='CAD' action='add' id='" + Asm + "'><item_number>ASM</item_number><classification>Mechanical/Assembly</classification><material>Iron</material></Item>"
                + "<Item type='CAD' action='add' id='" + Prt1 + "'><item_number>PRT</item_number><classification>Mechanical/Part</classification><is_current>0</is_current></Item>"
                + "<Item type='CAD' action='add' id='" + Prt2 + "'><item_number>PRT</item_number><classification>Mechanical/Part</classification><config_id>" + Prt1 + "</config_id><generation>2</generation></Item>"
                + "<Item type='CAD' action='add' id='" + Screw + "'><item_number>SCR</item_number><classification>Mechanical/Part</classification></Item>"
                + "<Item type='CAD Structure' action='add' id='" + ToPrt + "'><source_id>" + Asm + "</source_id><related_id>" + Prt1 + "</related_id><classification>Structure</classification>"
                + "<pwb_cad_instance_name>PRT.1</pwb_cad_instance_name><pwb_transformation_matrix>" + Matrix + "</pwb_transformation_matrix></Item>"
                + "<Item type='CAD Structure' action='add' id='" + ToScrew + "'><source_id>" + Asm + "</source_id><related_id>" + Screw + "</related_id><classification>Structure</classification></Item>"
                + "<Item type='CAD Instance' action='add'><source_id>" + ToPrt + "</source_id><name>PRT.1</name><transformation_matrix>" + Matrix + "</transformation_matrix></Item>"
                + "<Item type='CAD Instance' action='add'><source_id>" + ToPrt + "</source_id><name>PRT.2</name><transformation_matrix>" + Matrix + "</transformation_matrix></Item>"
                + "<Item type='Part' action='add' id='" + Part + "'><item_number>P-1</item_number><name>old</name></Item>"
                + "<Item type='Part CAD' action='add'><source_id>" + Part + "</source_id><related_id>" + Asm + "</related_id></Item>"
                + "<Item type='File' action='add' id='" + File1 + "'><filename>a.CATPart</filename></Item>"
                + "<Item type='File' action='add' id='" + File2 + "'><filename>b.CATPart</filename></Item>"
                + "</AML>");
            return store;
        }

        static XmlElement Send(Innovator store, string function, string information, string content) =>
            Host.Send(store, Request(function, information, content));

        static string Request(string function, string information, string content) =>
            "<request cadClient='CATIA'><function name='" + function + "' information='" + information + "'>" + content + "</function></request>";

        static string AsmObject(string content = "") =>
            "<o><a name='OBID'>" + Asm + "</a><a name='Class'>/CAD/Mechanical/Assembly</a>" + content + "</o>";

        /// <summary>The CAD structure relations of the assembly, by the id of their child.</summary>
        static Item ChildRelation(Innovator store, string childId)
        {
            // A get that finds nothing comes back as an error item, so null lets tests assert that
            // a relation is gone.
            Item found = store.applyAML("<AML><Item type='CAD Structure' action='get'><source_id>" + Asm + "</source_id><related_id>" + childId + "</related_id></Item></AML>");
            return found.isError() ? null : found;
        }

        /// <summary>
        /// Reads the stored matrix of one named CAD Instance under the ToPrt relation.
        /// </summary>
        static string InstanceMatrix(Innovator store, string name) =>
            Host.Aml(store, "<AML><Item type='CAD Instance' action='get'><source_id>" + ToPrt + "</source_id><name>" + name + "</name></Item></AML>").getProperty("transformation_matrix");

        /// <summary>The update of the assembly: a user attribute, optionally a mapped standard attribute, and the two instance matrices of PRT.</summary>
        static string UpdateContent(string standard = "", string matrix44 = "{1}{1}")
        {
            string matrices = "";
            for (int row = 1; row <= 4; row++)
                for (int column = 1; column <= 4; column++)
                {
                    // The diagonal is {1}{1}, row 4 column 1 is {10}{0} and row 4 column 2 is
                    // {0}{20}. Each brace pair gives PRT.1's value, then PRT.2's, in the order of
                    // CadInstanceNames.
                    string cell = row == column ? "{1}{1}" : row == 4 && column == 1 ? "{10}{0}" : row == 4 && column == 2 ? "{0}{20}" : "{0}{0}";
                    // Cell 44 takes matrix44, so a caller can pass "{1}" to leave that cell one
                    // value short of the two instance names.
                    matrices += "<a name='CadMatrix" + row + column + "'>" + (row == 4 && column == 4 ? matrix44 : cell) + "</a>";
                }
            // The user attributes are parallel brace lists: Material goes with Steel and Colour
            // with red. Only Material is mapped in UpdateStore, so Colour reaches no item.
            return AsmObject("<cadProperties>" + standard + "<a name='CadUDPDisplayNames'>{Material}{Colour}</a><a name='CadUDPValues'>{Steel}{red}</a></cadProperties>")
                + "<r><a name='OBID'>" + ToPrt + "</a><a name='Class'>/CAD Structure/Structure</a><cadProperties><a name='CadInstanceNames'>{PRT.1}{PRT.2}</a></cadProperties><cadMatrix>" + matrices + "</cadMatrix></r>";
        }

        /// <summary>CadNomenclature mapped to the Part's name, the CAD label Material to the CAD's material; orphan files deleted.</summary>
        static Innovator UpdateStore()
        {
            var store = Store();
            // Without this setting, the files listed in filesToDelete are not the subject of the
            // first update test.
            Host.Setting(store, "DeleteOrphanFilesAtUpdate", "true");
            // Edits the configuration named 'Configuration', the same name the naming tests
            // receive as PwbConfigurationItemName. The arrow in the direction is escaped as &gt;
            // inside the AML. CadNomenclature is mapped onto the Part's name, and the Material
            // label onto the CAD's material.
            Host.Aml(store, "<AML><Item type='PwbConfiguration' action='edit' where=\"[PwbConfiguration].pwb_name='Configuration'\"><Relationships>"
                + "<Item type='PwbConfigurationToStdAtt' action='add'><related_id><Item type='PwbCadStandardAttribute' action='add'><pwb_cad_name>CadNomenclature</pwb_cad_name>"
                + "<pwb_direction>Cad -&gt; Innovator</pwb_direction><pwb_innovator_name>name</pwb_innovator_name><pwb_relation_type>Part</pwb_relation_type></Item></related_id></Item>"
                + "<Item type='PwbConfigurationToUserAtt' action='add'><related_id><Item type='PwbCadUserAttribute' action='add'><pwb_cad_label>Material</pwb_cad_label>"
                + "<pwb_direction>Cad -&gt; Innovator</pwb_direction><pwb_innovator_name>material</pwb_innovator_name><pwb_relation_type>CAD</pwb_relation_type></Item></related_id></Item>"
                + "</Relationships></Item></AML>");
            return store;
        }

        [Fact]
        public void UpdatePdmFileDataWritesTheInstanceMatricesOfTheRelationAndDeletesTheFiles()
        {
            var store = UpdateStore();
            // Only File1 is listed, so File2 must survive.
            XmlElement response = Send(store, "updatePdmFileData", "-", UpdateContent() + "<filesToDelete>" + File1 + "</filesToDelete>");

            // The 13th to 15th values come from cells 41 to 43: PRT.1 takes 10 0 0 and PRT.2 takes
            // 0 20 0, giving the two different rows.
            Assert.Equal("1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1", InstanceMatrix(store, "PRT.1"));
            Assert.Equal("1 0 0 0 0 1 0 0 0 0 1 0 0 20 0 1", InstanceMatrix(store, "PRT.2"));
            // The response echoes each matrix cell as a v element under the relation's r node.
            Assert.Equal("{10}{0}", Host.Value(response, "//r[a[@name='OBID']='" + ToPrt + "']//v[@name='CadMatrix41']"));
            Assert.Null(store.getItemById("File", File1));
            Assert.NotNull(store.getItemById("File", File2));
        }

        [Fact]
        public void UpdatePdmFileDataWritesTheMappedAttributesIntoTheCadAndItsPart()
        {
            var store = UpdateStore();
            // A second object, the screw, carries its own Material value. This shows that each CAD
            // in the request is mapped separately.
            XmlElement response = Send(store, "updatePdmFileData", "-", UpdateContent("<a name='CadNomenclature'>New name</a>")
                + "<o><a name='OBID'>" + Screw + "</a><a name='Class'>/CAD/Mechanical/Part</a><cadProperties><a name='CadUDPDisplayNames'>{Material}</a><a name='CadUDPValues'>{Brass}</a></cadProperties></o>");

            Assert.Equal("Steel", store.getItemById("CAD", Asm).getProperty("material"));
            Assert.Equal("Brass", store.getItemById("CAD", Screw).getProperty("material"));
            // The Part is not in the request. It is reached through its Part CAD relation to the
            // assembly, because the mapping's relation type is Part.
            Assert.Equal("New name", store.getItemById("Part", Part).getProperty("name"));
            Assert.Equal("Steel", Host.Value(response, "//o[a[@name='OBID']='" + Asm + "']/a[@name='material']"));
            Assert.Equal("New name", Host.Value(response, "//o[a[@name='OBID']='" + Part + "']/a[@name='name']"));
        }

        [Fact]
        public void UpdatePdmFileDataFaultsOnAMissingItemOrUnevenInstanceListsAndWarnsOnAMissingFile()
        {
            var store = UpdateStore();
            // The Replace matches only the text after the object's OBID, so the relation's OBID
            // keeps pointing at an existing item.
            Assert.Contains("No items of type 'CAD' found", Host.Fault(store, Request("updatePdmFileData", "-", UpdateContent().Replace(Asm + "</a><a name='Class'>/CAD", "CA000000000000000000000000000009</a><a name='Class'>/CAD"))));
            // Cell 44 has one value against two instance names, and that unevenness makes the
            // function fault.
            Assert.Contains("lengths of multi-quantity relation instance informations not correct", Host.Fault(store, Request("updatePdmFileData", "-", UpdateContent("", "{1}"))));

            // An unknown file id produces a WARNING in a normal response rather than a fault.
            XmlElement response = Send(store, "updatePdmFileData", "-", AsmObject() + "<filesToDelete>F0000000000000000000000000000009</filesToDelete>");
            Assert.Contains("Could not remove overwritten files", Host.Value(response, "//pdmMessage[@type='WARNING']"));
        }

        [Fact]
        public void UpdateSubCmpRelsRepointsTheNamedChildToTheGivenGeneration()
        {
            var store = Store();
            // The information "PRT|2" names the child by item_number and the generation to point
            // it at.
            XmlElement response = Send(store, "updateSubCmpRels", "PRT|2", AsmObject());

            Item moved = ChildRelation(store, Prt2);
            Assert.NotNull(moved);
            // The new relation to Prt2 keeps the old relation's instance name and matrix, and both
            // CAD instances are copied under it.
            Assert.Equal("PRT.1", moved.getProperty("pwb_cad_instance_name"));
            Assert.Equal(Matrix, moved.getProperty("pwb_transformation_matrix"));
            Item instances = Host.Aml(store, "<AML><Item type='CAD Instance' action='get' orderBy='name'><source_id>" + moved.getID() + "</source_id></Item></AML>");
            Assert.Equal("PRT.1 PRT.2", instances.getItemByIndex(0).getProperty("name") + " " + instances.getItemByIndex(1).getProperty("name"));
            Assert.Equal(Matrix, instances.getItemByIndex(1).getProperty("transformation_matrix"));
            Assert.Null(ChildRelation(store, Prt1));
            Assert.NotNull(ChildRelation(store, Screw));
            Assert.Equal(Prt2, Host.Value(response, "//r/a[@name='Right']"));
            // The old relation's id is reported for deletion, and the relation itself is already
            // gone from the store (213).
            Assert.Equal(ToPrt, Host.Value(response, "//relationToDelete"));
            // Only the moved child is answered, so the screw gets no r node.
            Assert.Single(response.SelectNodes("//r"));
        }

        [Fact]
        public void UpdateSubCmpRelsWithADashTakesEveryChildToItsNewestGenerationAndFaultsOnAMissingItem()
        {
            var store = Store();
            // A dash moves every child to its newest generation.
            XmlElement response = Send(store, "updateSubCmpRels", "-", AsmObject());

            Assert.NotNull(ChildRelation(store, Prt2));
            // The screw has only one generation, so its relation keeps the same id instead of
            // being replaced.
            Assert.Equal(ToScrew, ChildRelation(store, Screw).getID());
            // The r nodes follow the children in order, first PRT then the screw.
            Assert.Equal(new[] { Prt2, Screw }, new[] { Host.Value(response, "//r[1]/a[@name='Right']"), Host.Value(response, "//r[2]/a[@name='Right']") });

            Assert.Contains("Object of type 'CAD' does not exist.", Host.Fault(store, Request("updateSubCmpRels", "-", AsmObject().Replace(Asm, "CA000000000000000000000000000009"))));
        }

        [Fact]
        public void PreProcessCadStructureAnswersTheMethodOutput()
        {
            var store = Host.NewStore();
            Host.Setting(store, "CustomMethod_PreProcessCadStructure", "CheckStructure");
            // RequestContent holds the function element, so the XPath starts at function. The
            // result's properties come back as response elements.
            Host.Method(store, "CheckStructure", @"
                var request = new System.Xml.XmlDocument();
                request.LoadXml(this.getProperty(""RequestContent""));
                Item result = this.getInnovator().newItem(""Method"", ""result"");
                result.setProperty(""resultSuccess"", ""true"");
                result.setProperty(""partNumberInfo"", request.SelectSingleNode(""function/psnNodeGroups/psnNodeGroup/partNumber"").InnerText);
                result.setProperty(""ErrorMessages"", ""first|second"");
                return result;");
            XmlElement response = Send(store, "PreProcessCadStructure", "-", PsnNodeGroups);

            Assert.Equal("true", Host.Value(response, "//resultSuccess"));
            Assert.Equal("P-1", Host.Value(response, "//partNumberInfo"));
            // ErrorMessages "first|second" splits on the bar into two separate WARNING messages.
            Assert.Equal(2, response.SelectNodes("//pdmMessage[@type='WARNING']").Count);
        }

        /// <summary>
        /// A minimal group whose partNumber the CheckStructure Method echoes back as
        /// partNumberInfo.
        /// </summary>
        const string PsnNodeGroups = "<psnNodeGroups><psnNodeGroup><partNumber>P-1</partNumber></psnNodeGroup></psnNodeGroups>";

        [Fact]
        public void PreProcessCadStructureGivesTheMethodTheModifiedFlagOfEachNode()
        {
            var store = Host.NewStore();
            Host.Setting(store, "CustomMethod_PreProcessCadStructure", "ReadNodes");
            // The Method reads the request through PwbServerApi's node list. Each AddMessageToUser
            // call becomes an INFORMATION message.
            Host.Method(store, "ReadNodes", "using (var api = new PwbServerApi(this)) { api.SetRequestXml(\"PreProcessCadStructure\", this.getProperty(\"RequestContent\"));\n"
                + "api.AddMessageToUser(string.Join(\" \", api.GetCadNodeInfoList().Select(n => n.GetPartNumber() + \"=\" + n.GetIsModified())));\nreturn api.GetResultItem(); }");
            // {0} is the node's modified attribute and {1} its CadPartNumber. Both groups are not
            // in the store and carry no BOM children.
            string group = "<psnNodeGroup><mainPsnNodeForSync><psnNode modified='{0}'><cadProperties><a name='CadPartNumber'>{1}</a></cadProperties></psnNode><partPdmNodeForSync pdmClass='/Part/Component' pdmStatus='NOT_IN_PDM'/>"
                + "<filePdmNodeForSync pdmClass='/CAD/Mechanical/Part' pdmStatus='NOT_IN_PDM'/></mainPsnNodeForSync><bomChildPsnNodesForSync/></psnNodeGroup>";
            XmlElement response = Send(store, "PreProcessCadStructure", "-", "<psnNodeGroups>" + string.Format(group, "true", "ASM") + string.Format(group, "false", "PRT") + "</psnNodeGroups>");
            // The modified attribute texts true and false come back from GetIsModified as True and
            // False.
            Assert.Equal("ASM=True PRT=False", Host.Value(response, "//pdmMessage[@type='INFORMATION']"));
        }

        [Fact]
        public void PreProcessCadStructureTakesTheValidateMethodFirstAndReportsNeitherSet()
        {
            var store = Host.NewStore();
            // With neither Method setting present, the function answers an ERROR message rather
            // than a fault.
            Assert.Equal("The setting 'CustomMethod_PreProcessCadStructure' is not defined!", Host.Value(Send(store, "PreProcessCadStructure", "-", PsnNodeGroups), "//pdmMessage[@type='ERROR']"));

            Host.Setting(store, "CustomMethod_PreProcessCadStructure", "PreProcess");
            Host.Setting(store, "CustomMethod_ValidateStructureChanges", "Validate");
            Host.Method(store, "PreProcess", "Item r = this.getInnovator().newItem(\"Method\", \"r\"); r.setProperty(\"InfoMessages\", \"pre-processed\"); return r;");
            Host.Method(store, "Validate", "Item r = this.getInnovator().newItem(\"Method\", \"r\"); r.setProperty(\"ErrorMessages\", \"invalid\"); return r;");
            // The ERROR is the Validate Method's message, and the pre-process Method's
            // InfoMessages text does not replace it.
            Assert.Equal("invalid", Host.Value(Send(store, "PreProcessCadStructure", "-", PsnNodeGroups), "//pdmMessage[@type='ERROR']"));
        }
    }
}
