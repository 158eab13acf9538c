using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    /// <summary>PE_GetResolvedStructure, the lookup of an existing CAD Structure relation when synchronizePart places a child again.</summary>
    public class ResolvedStructureTests
    {
        static string Pdm(string tag, string cls, string id, string properties = "") => id == null
            ? "<" + tag + " pdmClass='" + cls + "' pdmStatus='NOT_IN_PDM'/>"
            : "<" + tag + " pdmClass='" + cls + "' pdmStatus='EXISTING' createNewVersion='false'><pdmNode><a name='OBID'>" + id + "</a><a name='Class'>" + cls + "</a>" + properties + "</pdmNode></" + tag + ">";

        static string Psn(string number, string extension) =>
            "<psnNode modified='true'><cadProperties><a name='CadPartNumber'>" + number + "</a><a name='CadFileName'>" + number + "." + extension + "</a></cadProperties></psnNode>";

        static string Dialog(string cls) => "<d class='" + cls + "'><a name='item_number'>" + (cls == "/Part/Assembly" ? "ASM-1" : "PRT-1") + "</a></d>";

        /// <summary>The instance PRT-1.n of the child PRT-1 in ASM-1, placed at x along the first axis, with its CAD Structure relation.</summary>
        static string Instance(int n, string part = null, string cad = null, string relation = null)
        {
            string matrix = "";
            for (int i = 1; i <= 4; i++)
                for (int j = 1; j <= 4; j++)
                    matrix += "<a name='CadMatrix" + i + j + "'>" + (i == 1 && j == 4 ? 10 * n : i == j ? 1 : 0) + "</a>";
            string name = "<cadProperties><a name='CadInstanceName'>PRT-1." + n + "</a></cadProperties>";
            return "<auxPsnNodeForSync>" + Psn("PRT-1", "CATPart") + Dialog("/Part/Component")
                + Pdm("partPdmNodeForSync", "/Part/Component", part) + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Part", cad)
                + "<psnInstanceInformation>" + name + "<cadMatrix>" + matrix + "</cadMatrix></psnInstanceInformation>"
                + Pdm("structRelPdmNodeForSync", "/CAD Structure/Structure", relation, "<a name='Right'>" + cad + "</a>" + name) + "</auxPsnNodeForSync>";
        }

        static string SyncPart(string children, string part = null, string cad = null) =>
            "<request cadClient='CATIA'><function name='synchronizePart' information='false|true|false|false'><partNumber>ASM-1</partNumber>"
            + "<mainPsnNodeForSync>" + Psn("ASM-1", "CATProduct") + Dialog("/Part/Assembly")
            + Pdm("partPdmNodeForSync", "/Part/Assembly", part) + Pdm("filePdmNodeForSync", "/CAD/Mechanical/Assembly", cad) + "</mainPsnNodeForSync>"
            + "<auxPsnNodesForSync>" + children + "</auxPsnNodesForSync><auxDrwNodesForSync/></function></request>";

        static string Id(XmlElement response, string cls) =>
            Host.Value(response, "//function/o[a[@name='Class']='" + cls + "']/a[@name='OBID']");

        [Fact]
        public void AnotherInstanceOfAChildInTheStructureJoinsItsCadStructureRelationWhichMovesToANewGenerationOfTheChild()
        {
            var store = Host.NewStore();
            XmlElement created = Host.Send(store, SyncPart(Instance(1)));
            string asm = Id(created, "/CAD/Mechanical/Assembly"), prt = Id(created, "/CAD/Mechanical/Part");
            string asmPart = Id(created, "/Part/Assembly"), part = Id(created, "/Part/Component");
            string relation = Host.Value(created, "//function/r[a[@name='Class']='/CAD Structure/Structure']/a[@name='OBID']");
            Assert.NotNull(relation);

            // PRT-1.2 is placed at 20 in CAD; its relation is not in PDM yet.
            XmlElement updated = Host.Send(store, SyncPart(Instance(1, part, prt, relation) + Instance(2, part, prt), asmPart, asm));

            Assert.Equal("SUCCEEDED", Host.Value(updated, "//transactionStatus"));
            Item structure = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + asm + "</source_id></Item></AML>");
            Assert.Equal(relation, structure.getID());
            Item instances = Host.Aml(store, "<AML><Item type='CAD Instance' action='get' orderBy='name'><source_id>" + relation + "</source_id></Item></AML>");
            Assert.Equal(2, instances.getItemCount());
            Assert.Equal("PRT-1.2", instances.getItemByIndex(1).getProperty("name"));
            Assert.Equal("1 0 0 20 0 1 0 0 0 0 1 0 0 0 0 1", instances.getItemByIndex(1).getProperty("transformation_matrix"));

            // PRT-1.3 is placed on a new generation of PRT-1: the relation to the older one moves to it and takes PRT-1.3.
            string newPrt = Host.Aml(store, "<AML><Item type='CAD' action='version' id='" + prt + "'/></AML>").getID();
            Assert.Equal("SUCCEEDED", Host.Value(Host.Send(store, SyncPart(Instance(3, part, newPrt), asmPart, asm)), "//transactionStatus"));
            structure = Host.Aml(store, "<AML><Item type='CAD Structure' action='get'><source_id>" + asm + "</source_id></Item></AML>");
            Assert.Equal(relation, structure.getID());
            Assert.Equal(newPrt, structure.getProperty("related_id"));
            Assert.Equal("PRT-1.3", Host.Aml(store, "<AML><Item type='CAD Instance' action='get'><source_id>" + relation + "</source_id><name>PRT-1.3</name></Item></AML>").getProperty("name"));
        }
    }
}
