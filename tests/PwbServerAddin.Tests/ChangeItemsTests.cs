/*
 * Each fact sends one CATIA request for a change function to a store seeded by Store. It then
 * checks both the answer's XML and the stored items, read back through Get or applyAML. Send wraps
 * a body in a function element and places any extra function children ahead of the body. Relation
 * writes the Class, Left, Class1, Right, Class2 and d parts that each relation in a request
 * carries. The constants name the seeded ids so facts can refer to those items directly.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>Creating, changing and deleting single items and relations (createItem, createRelation, updateItem, delete, delNewestFileOfBusObj).</summary>
    public class ChangeItemsTests
    {
        /// <summary>
        /// Ids of the two seeded Parts, P-1 and P-2.
        /// </summary>
        const string Top = "A0000000000000000000000000000001", Sub = "A0000000000000000000000000000002";
        /// <summary>
        /// Ids of the seeded CAD items: ASM-1, plus PRT-2 in generation 1 (Prt1) and generation 2
        /// (Prt2).
        /// </summary>
        const string Asm = "B0000000000000000000000000000001", Prt1 = "B0000000000000000000000000000002", Prt2 = "B0000000000000000000000000000003";

        /// <summary>Two Parts, and CAD items: an assembly and a part in two generations (the second current).</summary>
        static Innovator Store()
        {
            var store = Host.NewStore();
            // One AML batch. Prt2 names Prt1 as config_id, so the two form one CAD in two
            // generations, and only Prt1 is stored with is_current 0.
            Host.Aml(store, "<AML>"
                + "<Item type='Part' action='add' id='" + Top + "'><item_number>P-1</item_number><name>Top</name></Item>"
                + "<Item type='Part' action='add' id='" + Sub + "'><item_number>P-2</item_number><name>Sub</name></Item>"
                + "<Item type='CAD' action='add' id='" + Asm + "'><item_number>ASM-1</item_number><classification>/CAD/Mechanical/Assembly</classification></Item>"
                + "<Item type='CAD' action='add' id='" + Prt1 + "'><item_number>PRT-2</item_number><classification>/CAD/Mechanical/Part</classification><is_current>0</is_current></Item>"
                + "<Item type='CAD' action='add' id='" + Prt2 + "'><item_number>PRT-2</item_number><classification>/CAD/Mechanical/Part</classification><config_id>" + Prt1 + "</config_id><generation>2</generation></Item>"
                + "</AML>");
            return store;
        }

        /// <summary>
        /// functionChildren goes before body inside function, as with a pwbAutonameRule element;
        /// information is always '-'.
        /// </summary>
        static XmlElement Send(Innovator store, string name, string body, string functionChildren = "") =>
            Host.Send(store, "<request cadClient='CATIA'><function name='" + name + "' information='-'>" + functionChildren + body + "</function></request>");

        /// <summary>
        /// Left and Right are item ids, and Class1 and Class2 are their classes; data fills the d
        /// element, which is empty by default.
        /// </summary>
        static string Relation(string cls, string left, string leftClass, string right, string rightClass, string data = "") =>
            "<a name='Class'>" + cls + "</a><a name='Left'>" + left + "</a><a name='Class1'>" + leftClass + "</a><a name='Right'>" + right + "</a><a name='Class2'>" + rightClass + "</a><d>" + data + "</d>";

        /// <summary>
        /// The delete facts rely on this returning null once no item of that type has the id.
        /// </summary>
        static Item Get(Innovator store, string type, string id) => store.getItemById(type, id);

        [Fact]
        public void CreateItemMakesAPartAndACadClaimedByTheUserWithTheExternalOwner()
        {
            var store = Store();
            // The Part names its external_owner in the request, while the CAD gives none.
            XmlElement part = Send(store, "createItem", "<o><a name='Class'>Part</a><a name='external_owner'>Owner.X</a><d><a name='item_number'>P-100</a><a name='name'>Bracket</a></d></o>");
            XmlElement cad = Send(store, "createItem", "<o><a name='Class'>/CAD/Mechanical/Part</a><d><a name='item_number'>C-100</a></d></o>");

            Item stored = Get(store, "Part", Host.Value(part, "//o/a[@name='OBID']"));
            Assert.Equal("Bracket", stored.getProperty("name"));
            // Created items come back locked by the current user.
            Assert.Equal(store.getUserID(), stored.getProperty("locked_by_id"));
            Assert.Equal("Owner.X", stored.getProperty("external_owner"));
            // The message names the item by its item_number, P-100.
            Assert.Equal("Created 'Part' with name 'P-100'", Host.Value(part, "//pdmMessage"));

            Item storedCad = Get(store, "CAD", Host.Value(cad, "//o/a[@name='OBID']"));
            Assert.Equal("/CAD/Mechanical/Part", storedCad.getProperty("classification"));
            // authoring_tool takes the request's cadClient, CATIA, and the CAD gets a default
            // external_owner when none is sent.
            Assert.Equal("CATIA", storedCad.getProperty("authoring_tool"));
            Assert.Equal("CyteNo.Mechanical.CATIA", storedCad.getProperty("external_owner"));
            Assert.Equal(store.getUserID(), storedCad.getProperty("locked_by_id"));
        }

        [Fact]
        public void CreateItemTakesATemplateAndANameFromTheAutonameSequence()
        {
            var store = Store();
            // With server methods for autonaming switched off, the name comes from the Sequence
            // item that the rule names.
            Host.Setting(store, "UseServerMethodsForAutoname", "false");
            // PartSeq has prefix PN-, pads to four digits and starts at 7, so the first name is
            // "PN-0007".
            Host.Aml(store, "<AML><Item type='Sequence' action='add'><name>PartSeq</name><prefix>PN-</prefix><pad>4</pad><initial_value>7</initial_value></Item></AML>");

            // fromTemplate sits after o in the body, and its id is stored as from_template on the
            // new CAD.
            XmlElement fromTemplate = Send(store, "createItem", "<o><a name='Class'>/CAD/Mechanical/Part</a><d><a name='item_number'>C-200</a></d></o><fromTemplate>" + Prt1 + "</fromTemplate>");
            Assert.Equal(Prt1, Get(store, "CAD", Host.Value(fromTemplate, "//o/a[@name='OBID']")).getProperty("from_template"));

            // The rule is sent as a function child ahead of o; the part gives only a name, and
            // item_number comes from the sequence.
            XmlElement named = Send(store, "createItem", "<o><a name='Class'>/Part/Component</a><d><a name='name'>Washer</a></d></o>", "<pwbAutonameRule>PartSeq</pwbAutonameRule>");
            Assert.Equal("PN-0007", Host.Value(named, "//o/a[@name='item_number']"));
            Assert.Equal("/Part/Component", Get(store, "Part", Host.Value(named, "//o/a[@name='OBID']")).getProperty("classification"));

            // A rule naming a Sequence that does not exist fails the whole request.
            Assert.Contains("sequence item with name 'NoSeq' does not exist", Host.Fault(store,
                "<request cadClient='CATIA'><function name='createItem' information='-'><pwbAutonameRule>NoSeq</pwbAutonameRule><o><a name='Class'>Part</a><d/></o></function></request>"));
        }

        [Fact]
        public void CreateRelationLinksTwoPartsWithADefaultInstance()
        {
            var store = Store();
            // Top is Left and Sub is Right, and quantity 2 is passed in d.
            XmlElement response = Send(store, "createRelation", "<o>" + Relation("Part BOM", Top, "Part", Sub, "Part", "<a name='quantity'>2</a>") + "</o>");

            string relationId = Host.Value(response, "//r/a[@name='OBID']");
            Item relation = Get(store, "Part BOM", relationId);
            Assert.Equal(Top, relation.getProperty("source_id"));
            Assert.Equal(Sub, relation.getRelatedItemID());
            Assert.Equal("2", relation.getProperty("quantity"));
            Assert.Equal(store.getUserID(), relation.getProperty("locked_by_id"));
            // LeftIdName and RightIdName answer the item numbers of the two ends, and o answers
            // the left part.
            Assert.Equal("P-1", Host.Value(response, "//r/a[@name='LeftIdName']"));
            Assert.Equal("P-2", Host.Value(response, "//r/a[@name='RightIdName']"));
            Assert.Equal(Top, Host.Value(response, "//o/a[@name='OBID']"));

            // The new relation also gets exactly one BOM Instance, named after the held part's
            // item number plus ".1" and carrying the sixteen-number identity matrix.
            Item instance = store.applyAML("<AML><Item type='BOM Instance' action='get'><source_id>" + relationId + "</source_id></Item></AML>");
            Assert.Equal(1, instance.getItemCount());
            Assert.Equal("P-2.1", instance.getProperty("pwb_cad_instance_name"));
            Assert.Equal("1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1", instance.getProperty("pwb_transformation_matrix"));
        }

        [Fact]
        public void CreateRelationRefusesADuplicateAndAnotherGenerationOfTheSameCad()
        {
            var store = Store();
            Send(store, "createRelation", "<o>" + Relation("Part BOM", Top, "Part", Sub, "Part") + "</o>");
            // A second identical relation is refused with a WARNING that names both item numbers.
            XmlElement duplicate = Send(store, "createRelation", "<o>" + Relation("Part BOM", Top, "Part", Sub, "Part") + "</o>");
            Assert.Equal("Relation between P-1 and P-2 already exists", Host.Value(duplicate, "//pdmMessage[@type='WARNING']"));

            XmlElement structure = Send(store, "createRelation", "<o>" + Relation("/CAD Structure/Structure", Asm, "/CAD/Mechanical/Assembly", Prt1, "/CAD/Mechanical/Part") + "</o>");
            // The CAD Structure to Prt1 answers its instance name, PRT-2.1, in braces.
            Assert.Equal("{PRT-2.1}", Host.Value(structure, "//r//v[@name='CadInstanceNames']"));
            // Prt2 is another generation of the same CAD, so linking it to Asm again is an ERROR,
            // and the count below shows nothing was added.
            XmlElement otherGeneration = Send(store, "createRelation", "<o>" + Relation("/CAD Structure/Structure", Asm, "/CAD/Mechanical/Assembly", Prt2, "/CAD/Mechanical/Part") + "</o>");
            Assert.Equal("Relation already exists (different generation)", Host.Value(otherGeneration, "//pdmMessage[@type='ERROR']"));
            Assert.Equal(1, store.applyAML("<AML><Item type='CAD Structure' action='get'><source_id>" + Asm + "</source_id></Item></AML>").getItemCount());
        }

        [Fact]
        public void UpdateItemChangesAnAttributeOfAnObjectAndOfARelation()
        {
            var store = Store();
            Host.Aml(store, "<AML><Item type='Part BOM' action='add' id='E0000000000000000000000000000001'><source_id>" + Top + "</source_id><related_id>" + Sub + "</related_id><quantity>1</quantity></Item></AML>");

            // An o update changes name on Top and answers the new value.
            XmlElement obj = Send(store, "updateItem", "<o><a name='OBID'>" + Top + "</a><a name='Class'>Part</a><d><a name='name'>Top plate</a></d></o>");
            Assert.Equal("Top plate", Host.Value(obj, "//o/a[@name='name']"));
            Assert.Equal("Top plate", Get(store, "Part", Top).getProperty("name"));

            // An r update names the relation by OBID and sends the new quantity in d, with
            // Relation repeating its ends.
            XmlElement rel = Send(store, "updateItem", "<r><a name='OBID'>E0000000000000000000000000000001</a>" + Relation("Part BOM", Top, "Part", Sub, "Part", "<a name='quantity'>3</a>") + "</r>");
            Assert.Equal("3", Host.Value(rel, "//r/a[@name='quantity']"));
            Assert.Equal("3", Get(store, "Part BOM", "E0000000000000000000000000000001").getProperty("quantity"));
        }

        [Fact]
        public void UpdateItemRenamesACadThroughTheDialogMethodAndFaultsWithoutIt()
        {
            var store = Store();
            // Renaming a CAD means changing its item_number.
            string rename = "<o><a name='OBID'>" + Asm + "</a><a name='Class'>/CAD/Mechanical/Assembly</a><d><a name='item_number'>ASM-9</a></d></o>";
            // Without a dialog attribute method, the rename fails with a fault that names
            // item_number.
            Assert.Contains("!InputAttrsForUpdate.ContainsKey item_number", Host.Fault(store,
                "<request cadClient='CATIA'><function name='updateItem' information='-'>" + rename + "</function></request>"));

            // RenameDialog hands back the CadDocDialogAttrs property item, and the setting makes
            // it the pre-processing method for dialog attributes.
            Host.Method(store, "RenameDialog", "return this.getPropertyItem(\"CadDocDialogAttrs\");");
            Host.Setting(store, "CustomMethod_PreProcCreDlgAttrs", "RenameDialog");
            XmlElement response = Send(store, "updateItem", rename);
            // Both item_number and keyed_name follow the new name.
            Assert.Equal("Renamed CAD document 'ASM-1' to 'ASM-9'.", Host.Value(response, "//pdmMessage"));
            Assert.Equal("ASM-9", Get(store, "CAD", Asm).getProperty("item_number"));
            Assert.Equal("ASM-9", Get(store, "CAD", Asm).getProperty("keyed_name"));
        }

        [Fact]
        public void DeleteRemovesACadStructureWithItsInstancesThenAnObject()
        {
            var store = Store();
            // The relation is made first, so the delete has a real CAD Structure with its
            // instances to remove.
            string relationId = Host.Value(Send(store, "createRelation", "<o>" + Relation("/CAD Structure/Structure", Asm, "/CAD/Mechanical/Assembly", Prt2, "/CAD/Mechanical/Part") + "</o>"), "//r/a[@name='OBID']");
            string relation = "<r><a name='OBID'>" + relationId + "</a>" + Relation("/CAD Structure/Structure", Asm, "/CAD/Mechanical/Assembly", Prt2, "/CAD/Mechanical/Part") + "</r>";

            // One request deletes the relation before the assembly it starts from, and the answer
            // lists both relationToDelete and objectToDelete.
            XmlElement response = Send(store, "delete", relation + "<o><a name='OBID'>" + Asm + "</a><a name='Class'>/CAD/Mechanical/Assembly</a></o>");
            Assert.Equal(relationId, Host.Value(response, "//relationToDelete"));
            Assert.Equal(Asm, Host.Value(response, "//objectToDelete"));
            Assert.Null(Get(store, "CAD Structure", relationId));
            // With its instances gone, the get for them comes back as an error item, which is how
            // IOM reports an empty result.
            Assert.True(store.applyAML("<AML><Item type='CAD Instance' action='get'><source_id>" + relationId + "</source_id></Item></AML>").isError());
            Assert.Null(Get(store, "CAD", Asm));
            // Prt2, the other end of the deleted relation, stays.
            Assert.NotNull(Get(store, "CAD", Prt2));

            // A second delete of the gone assembly answers a WARNING, but deleting the gone
            // relation fails the request.
            Assert.Equal("The object could not be deleted. (CAD object does not exist.)", Host.Value(Send(store, "delete", "<o><a name='OBID'>" + Asm + "</a><a name='Class'>/CAD/Mechanical/Assembly</a></o>"), "//pdmMessage[@type='WARNING']"));
            Assert.Contains("CAD Structure object does not exist.", Host.Fault(store, "<request cadClient='CATIA'><function name='delete' information='-'>" + relation + "</function></request>"));
        }

        [Fact]
        public void DelNewestFileOfBusObjPurgesTheNewestGenerationAndTheOneBeforeIsCurrentAgain()
        {
            var store = Store();
            string cad = "<o><a name='OBID'>" + Prt2 + "</a><a name='Class'>/CAD/Mechanical/Part</a></o>";
            // Prt2 is the current generation of PRT-2.
            XmlElement response = Send(store, "delNewestFileOfBusObj", cad);
            Assert.Equal("DELETED_NEWEST_VERSION_OF_FILE", Host.Value(response, "//return"));
            Assert.Equal(Prt2, Host.Value(response, "//objectToDelete"));
            Assert.Null(Get(store, "CAD", Prt2));
            // Removing Prt2 makes Prt1, stored with is_current 0, current again.
            Assert.Equal("1", Get(store, "CAD", Prt1).getProperty("is_current"));

            // A second call on the purged Prt2 answers an ERROR message instead of failing.
            Assert.Equal("Item does not exist (Object of type 'CAD' does not exist.)", Host.Value(Send(store, "delNewestFileOfBusObj", cad), "//pdmMessage[@type='ERROR']"));
        }

        [Fact]
        public void DelNewestFileOfBusObjKeepsAFileThatAReleasedItemHoldsAsItsViewableFile()
        {
            var store = Store();
            // With UpdateDerivedPdfFile on, one File becomes both the native file of Prt2 and the
            // viewable file of the released Asm.
            Host.Setting(store, "UpdateDerivedPdfFile", "true");
            Host.Aml(store, "<AML><Item type='File' action='add' id='F0000000000000000000000000000001'><filename>PRT-2.CATPart</filename></Item>"
                + "<Item type='CAD' action='edit' id='" + Prt2 + "'><native_file>F0000000000000000000000000000001</native_file></Item>"
                + "<Item type='CAD' action='edit' id='" + Asm + "'><viewable_file>F0000000000000000000000000000001</viewable_file><is_released>1</is_released></Item></AML>");

            // The newest generation is purged as usual, yet the File stays while Asm still holds
            // it.
            Assert.Equal("DELETED_NEWEST_VERSION_OF_FILE", Host.Value(Send(store, "delNewestFileOfBusObj", "<o><a name='OBID'>" + Prt2 + "</a><a name='Class'>/CAD/Mechanical/Part</a></o>"), "//return"));
            Assert.Null(Get(store, "CAD", Prt2));
            Assert.NotNull(Get(store, "File", "F0000000000000000000000000000001"));
        }
    }
}
