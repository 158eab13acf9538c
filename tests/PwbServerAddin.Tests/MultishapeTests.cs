/*
 * Exercises ProcessMultishape, whose information attribute picks the action: SetMultishapeInfo,
 * GetNewPartNumbers, GetExistingMultishapeFiles, or an unknown action that does nothing. Each test
 * seeds two CAD items, sends a Request, and checks the response and, where an item changes, the
 * stored property. Failures come back as text in pdmMessages rather than as faults.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class MultishapeTests
    {
        const string Cad1 = "C0000000000000000000000000000001", Cad2 = "C0000000000000000000000000000002";

        /// <summary>Two CAD items.</summary>
        static Innovator Store()
        {
            var store = Host.NewStore();
            Host.Aml(store, "<AML>"
                + "<Item type='CAD' action='add' id='" + Cad1 + "'><item_number>C-1</item_number><classification>Mechanical/Part</classification></Item>"
                + "<Item type='CAD' action='add' id='" + Cad2 + "'><item_number>C-2</item_number><classification>Mechanical/Part</classification></Item>"
                + "</AML>");
            return store;
        }

        static string Request(string information, string content) =>
            "<request cadClient='CATIA'><function name='ProcessMultishape' information='" + information + "'>" + content + "</function></request>";

        /// <summary>
        /// Reads as empty when the response has no pdmMessages element, so a response without
        /// messages can still be searched.
        /// </summary>
        static string Messages(XmlElement response) => response.SelectSingleNode("//pdmMessages")?.InnerXml ?? "";

        /// <summary>
        /// Node A's attrsForCreate is 'name=x,bad,desc=y'; the Method reads name and desc from it,
        /// giving 'xy', and the entry 'bad' without '=' is not asserted.
        /// </summary>
        const string Path = "<rootNode partNumber='R' partType='Part' partItemId='PR' cadItemId='CR'/><pathToOccurrence>"
            + "<node partNumber='A' partType='Part' partItemId='PA' cadItemId='CA'><attrsForCreate>name=x,bad,desc=y</attrsForCreate></node>"
            + "<node partNumber='B' partType='Assy' partItemId='PB' cadItemId='CB'/></pathToOccurrence>";

        [Fact]
        public void SetMultishapeInfoWritesTheInfoStringIntoTheItem()
        {
            var store = Store();
            // infoString is stored unchanged in pwb_multishape_info of the item named by the o
            // node and echoed in the response; Cad2 is untouched.
            XmlElement response = Host.Send(store, Request("SetMultishapeInfo", "<infoString>A;1|B;2</infoString><o><a name='OBID'>" + Cad1 + "</a><a name='Class'>/CAD/Mechanical/Part</a></o>"));

            Assert.Equal("A;1|B;2", store.getItemById("CAD", Cad1).getProperty("pwb_multishape_info"));
            Assert.Equal("", store.getItemById("CAD", Cad2).getProperty("pwb_multishape_info", ""));
            Assert.Equal("A;1|B;2", Host.Value(response, "//o[a[@name='OBID']='" + Cad1 + "']/a[@name='pwb_multishape_info']"));
        }

        [Fact]
        public void SetMultishapeInfoReportsAMissingOrUnknownItemAndAnUnknownInformationDoesNothing()
        {
            var store = Store();
            // Without an o node the reply is 'InputNode == null!'; an OBID that doesn't exist
            // reports the missing type.
            Assert.Contains("InputNode == null!", Messages(Host.Send(store, Request("SetMultishapeInfo", "<infoString>A</infoString>"))));
            Assert.Contains("Object of type 'CAD' does not exist.", Messages(Host.Send(store, Request("SetMultishapeInfo", "<infoString>A</infoString><o><a name='OBID'>C0000000000000000000000000000009</a><a name='Class'>/CAD/Mechanical/Part</a></o>"))));

            // SetShapes is not a known action, so the function element comes back empty and
            // nothing is stored.
            XmlElement response = Host.Send(store, Request("SetShapes", "<infoString>A</infoString><o><a name='OBID'>" + Cad1 + "</a><a name='Class'>/CAD/Mechanical/Part</a></o>"));
            Assert.False(((XmlElement)response.SelectSingleNode("function")).HasChildNodes);
            Assert.Equal("", store.getItemById("CAD", Cad1).getProperty("pwb_multishape_info", ""));
        }

        [Fact]
        public void GetNewPartNumbersAnswersTheDefineMultishapeMethodOutput()
        {
            var store = Store();
            Host.Setting(store, "CustomMethod_DefineMultishape", "DefineShapes");
            // The Method prefixes each child number with the root's, so A and B under R give
            // 'R-A|R-B'; its UserLines is split on '|' into one pdmMessage per part.
            Host.Method(store, "DefineShapes", @"
                Item r = this.getInnovator().newItem(""Result"");
                string[] numbers = this.getProperty(""ChildNodePartNumbersStr"").Split('|');
                for (int i = 0; i < numbers.Length; i++) numbers[i] = this.getProperty(""RootNodePartNumber"") + ""-"" + numbers[i];
                r.setProperty(""ChildNodePartNumbers"", string.Join(""|"", numbers));
                Item attrs = this.getPropertyItem(""attrsForCreate"");
                string children = this.getProperty(""ChildNodePartTypesStr"") + "" "" + this.getProperty(""ChildNodePartIdsStr"") + "" "" + this.getProperty(""ChildNodeCadIdsStr"");
                r.setProperty(""UserLines"", this.getProperty(""RootNodePartType"") + this.getProperty(""RootNodePartId"") + this.getProperty(""RootNodeCadId"")
                    + "" "" + children.Replace('|', '/') + ""|"" + this.getProperty(""PwbConfigurationItemName"") + "" "" + attrs.getProperty(""name"") + attrs.getProperty(""desc""));
                return r;");
            XmlElement response = Host.Send(store, Request("GetNewPartNumbers", Path));

            Assert.Equal("R-A|R-B", Host.Value(response, "//childNodePartNumbers"));
            // The first message joins root type, id and CAD id without spaces, then the children's
            // lists with '|' turned to '/'.
            Assert.Equal("PartPRCR Part/Assy PA/PB CA/CB", Host.Value(response, "//pdmMessage[1]"));
            // PwbConfigurationItemName arrives as 'Configuration', and the name and desc
            // attributes as 'x' and 'y'.
            Assert.Equal("Configuration xy", Host.Value(response, "//pdmMessage[2]"));
        }

        [Fact]
        public void GetNewPartNumbersReportsAnUnsetOrAbsentMethodAndAnAnswerWithoutPartNumbers()
        {
            var store = Store();
            // Checked in order: setting unset, setting naming a missing Method, and a Method whose
            // result has no ChildNodePartNumbers; each is reported as a message.
            Assert.Contains("The server method 'CustomMethod_DefineMultishape' is not defined.", Messages(Host.Send(store, Request("GetNewPartNumbers", Path))));
            Host.Setting(store, "CustomMethod_DefineMultishape", "DefineShapes");
            Assert.Contains("The server method 'DefineShapes' does not exist.", Messages(Host.Send(store, Request("GetNewPartNumbers", Path))));
            Host.Method(store, "DefineShapes", "return this.getInnovator().newResult(\"\");");
            Assert.Contains("The custom server method 'DefineShapes' does not return 'ChildNodePartNumbers'.", Messages(Host.Send(store, Request("GetNewPartNumbers", Path))));
        }
        [Fact]
        public void GetExistingMultishapeFilesListsTheFilesOfTheLeafCad()
        {
            var store = Store();
            // Cad1 gets two CADFiles: a Released Native file and a Preliminary one with no
            // classification.
            Host.Aml(store, "<AML>"
                + "<Item type='File' action='add' id='F0000000000000000000000000000001'><filename>a.CATPart</filename></Item>"
                + "<Item type='File' action='add' id='F0000000000000000000000000000002'><filename>b.CATPart</filename></Item>"
                + "<Item type='CADFiles' action='add'><source_id>" + Cad1 + "</source_id><attached_file>F0000000000000000000000000000001</attached_file><state>Released</state><classification>Native</classification><comments>one</comments></Item>"
                + "<Item type='CADFiles' action='add'><source_id>" + Cad1 + "</source_id><attached_file>F0000000000000000000000000000002</attached_file><state>Preliminary</state><comments>two</comments></Item>"
                + "</AML>");
            // The leaf node names the CAD by cadItemId; its files come back as t elements keyed by
            // FileId.
            XmlElement response = Host.Send(store, Request("GetExistingMultishapeFiles", "<leafNode partNumber='C-1' cadItemId='" + Cad1 + "'/>"));

            XmlNodeList files = response.SelectNodes("//t");
            Assert.Equal(2, files.Count);
            XmlElement first = (XmlElement)response.SelectSingleNode("//t[@FileId='F0000000000000000000000000000001']");
            // The Released file is read-only and the Preliminary one is not; a missing
            // classification comes back as an empty attribute.
            Assert.Equal("a.CATPart|Native|one|true", first.GetAttribute("filename") + "|" + first.GetAttribute("classification") + "|" + first.GetAttribute("comments") + "|" + first.GetAttribute("IsReadOnly"));
            XmlElement second = (XmlElement)response.SelectSingleNode("//t[@FileId='F0000000000000000000000000000002']");
            Assert.Equal("b.CATPart||two|false", second.GetAttribute("filename") + "|" + second.GetAttribute("classification") + "|" + second.GetAttribute("comments") + "|" + second.GetAttribute("IsReadOnly"));
        }
    }
}
