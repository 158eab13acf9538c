/*
 * Exercises the callServerMethod and getMethodResult request functions end to end. Each test
 * builds a store with Host, registers C# server Methods as source text, sends a CATIA request as
 * XML and checks the XML answer by XPath. Store seeds every test with the two parts A and B and
 * the Echo Method. Echo's one message lists the properties the add-in set on the Method's item, so
 * assertions on that text show how request nodes, dialogs and function attributes are mapped.
 * Call, Node and MethodResult build the request strings, and Messages gathers every pdmMessage of
 * an answer.
 */
using System.Xml;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class ServerMethodTests
    {
        /// <summary>
        /// Fixed 32-character ids, so the parts added in Store can be named in request nodes and
        /// found again in answers.
        /// </summary>
        const string A = "A0000000000000000000000000000001", B = "B0000000000000000000000000000001";

        /// <summary>Two parts, and a customer Method "Echo" that tells through PwbServerApi what it was given.</summary>
        static Innovator Store()
        {
            var store = Host.NewStore();
            Host.Aml(store, "<AML><Item type='Part' action='add' id='" + A + "'><item_number>P-A</item_number></Item><Item type='Part' action='add' id='" + B + "'><item_number>P-B</item_number></Item></AML>");
            // Echo writes one message of "k=v;" pairs for the six properties in this order, and an
            // absent property gives "k=;". Pipes become "!", so a joined value such as two ids
            // reads "A!B" in the assertions below.
            Host.Method(store, "Echo", @"
using (var api = new PwbServerApi(this)) {
  string s = """";
  foreach (var k in new[] { ""Id"", ""Type"", ""DialogAttributes"", ""ObjectAttributes"", ""Attributes"", ""extra"" })
    s += k + ""="" + this.getProperty(k, """") + "";"";
  api.AddMessageToUser(s.Replace(""|"", ""!""));
  return api.GetResultItem();
}");
            return store;
        }

        /// <summary>
        /// The information attribute reads "MethodType-&lt;type&gt;|&lt;method&gt;". The attributes
        /// text is pasted raw into the function element, so callers pass ready XML attribute text
        /// such as "extra='x'", and content becomes the function's children.
        /// </summary>
        static string Call(string type, string method, string attributes, string content) =>
            "<request cadClient='CATIA'><function name='callServerMethod' information='MethodType-" + type + "|" + method + "' " + attributes + ">" + content + "</function></request>";

        /// <summary>
        /// Builds a node with an OBID and Class Part. The dialog text goes inside the node, which
        /// is how a per-node dialog reaches the Method as DialogAttributes.
        /// </summary>
        static string Node(string id, string dialog = "") => "<o><a name='OBID'>" + id + "</a><a name='Class'>Part</a>" + dialog + "</o>";

        static XmlNodeList Messages(XmlElement response) => response.SelectNodes("//pdmMessage");

        [Fact]
        public void ContextActionCallsTheMethodPerNodeOrOnceAndAnswersTheNodesAsTheyAreAfterwards()
        {
            var store = Store();
            // Rename edits each part named in its pipe-separated Id property, so the answer can
            // only show "renamed" if the nodes are read back after the Method ran.
            Host.Method(store, "Rename", @"
using (var api = new PwbServerApi(this)) {
  foreach (string id in this.getProperty(""Id"").Split('|')) {
    Item part = this.getInnovator().newItem(""Part"", ""edit""); part.setID(id); part.setProperty(""name"", ""renamed""); part.apply();
  }
  return api.GetResultItem();
}");
            XmlElement response = Host.Send(store, Call("ContextAction", "Rename", "", Node(A) + Node(B)));
            Assert.Equal(2, response.SelectNodes("//o[a[@name='name']='renamed']").Count);
            // Editing the parts inside the Method leaves no locked_by_id attribute in the answered
            // nodes.
            Assert.Null(response.SelectSingleNode("//o/a[@name='locked_by_id']"));

            // Without ProcessMultipleNodes the Method runs once per node, giving two messages. The
            // first carries A's nested dialog as an Item, and the second shows that the function
            // attribute extra reaches every call.
            response = Host.Send(store, Call("ContextAction", "Echo", "extra='x'", Node(A, "<d><a name='color'>red</a></d>") + Node(B)));
            Assert.Equal(2, Messages(response).Count);
            Assert.StartsWith("Id=" + A + ";Type=Part;DialogAttributes=<Item isNew=\"1\" isTemp=\"1\"><color>red</color></Item>;ObjectAttributes=<Item", Messages(response)[0].InnerText);
            Assert.EndsWith(";extra=x;", Messages(response)[1].InnerText);

            // With ProcessMultipleNodes='true', one call receives both nodes with Id and Type
            // joined by pipes, so the single message reads "Id=A!B;Type=Part!Part;".
            response = Host.Send(store, Call("ContextAction", "Echo", "ProcessMultipleNodes='true'", Node(A) + Node(B)));
            Assert.StartsWith("Id=" + A + "!" + B + ";Type=Part!Part;", Host.Value(response, "//pdmMessage"));
            Assert.Single(Messages(response));
        }

        [Fact]
        public void DialogUpdateGivesTheDialogToTheMethodAndAnswersWhatItSets()
        {
            var store = Store();
            // Dialog reads the Primary dialog the client sent, with its changed attribute and new
            // value. It also reads the node's OBID from the object attributes, the
            // CorrespondingPdmObj item and the count of BomPartsInSession. It then sets every kind
            // of output: a warning, a new dialog on form F2, a two-row table, a client info pair
            // and part B as the item to return.
            Host.Method(store, "Dialog", @"
using (var api = new PwbServerApi(this)) {
  var primary = PwbServerAddin.PwbApi.DlgOrdinal.Primary; string cls = ""Part"", form = ""F2"", ctx = """";
  var input = api.GetDynDlgFromClient(ref primary);
  PwbServerAddin.PwbApi.GeneralDlgInfo info; var objectAttributes = new Dictionary<string, string>();
  api.GetGeneralDynDlgUpdInfo(out info, null, objectAttributes);
  api.AddMessageToUser(input.ChangedAttribute + ""="" + input.InputValueDict[""color""] + "" on "" + objectAttributes[""OBID""] + "" for ""
    + info.GetDialogInputItem(PwbServerAddin.PwbApi.InputItem.CorrespondingPdmObj).getProperty(""item_number"") + "" with ""
    + info.GetDialogInputItemList(PwbServerAddin.PwbApi.InputItemList.BomPartsInSession).Count + "" parts"");
  api.AddMessageToUser(""check it"", PwbServerAddin.Base.MessageType.Warning);
  var output = api.CreateNewDynDlg(ref primary, ref cls, ref form, ref ctx);
  output.BeginDialog(""Title""); output.AddDlgAttrWidget(new Dictionary<string, string> { { ""name"", ""color"" } }); output.EndDialog();
  api.SetDynDlgOutputInfo(ref primary, ref output);
  var table = new PwbServerAddin.PwbApi.TableContent(""T"");
  table.SetColumnNames(new List<string> { ""c1"" }); table.SetNlsValueColumns(new List<string> { ""c1"" });
  table.AddRow(""r1"", new Dictionary<string, string> { { ""c1"", ""x"" } }); table.AddRow(""r2"", new Dictionary<string, string> { { ""c1"", ""y"" } });
  api.SetTableContentData(table);
  api.AddInfoForClient(""k"", ""v"");
  api.SetItemsToReturn(new List<Item> { this.getInnovator().getItemById(""Part"", """ + B + @""") });
  return api.GetResultItem();
}");
            // changedAttr and newAttrVal on the d element become ChangedAttribute and the "color"
            // input value. The CorrespondingPdmObj and BomPartsInSession children fill the general
            // dialog info.
            XmlElement response = Host.Send(store, Call("DialogUpdate", "Dialog", "",
                "<d key='Primary' class='Part' form='F1' changedAttr='color' newAttrVal='blue'><a name='color'>blue</a></d>" + Node(A)
                + "<CorrespondingPdmObj><o><a name='item_number'>P-A</a></o></CorrespondingPdmObj>"
                + "<BomPartsInSession><o><a name='id'>" + A + "</a></o><o><a name='id'>" + B + "</a></o></BomPartsInSession>"));

            // A message added without a type is answered as INFORMATION, while the Warning one
            // keeps its own type.
            Assert.Equal("color=blue on " + A + " for P-A with 2 parts", Host.Value(response, "//pdmMessage[@type='INFORMATION']"));
            Assert.Equal("check it", Host.Value(response, "//pdmMessage[@type='WARNING']"));
            // The answered dialog comes from CreateNewDynDlg, so its form is F2 rather than the
            // request's F1, and it names this Method as the one to call for updates.
            Assert.Equal("F2", Host.Value(response, "//dialogs/dialog[@key='Primary']/form[@serverMethodForUpdate='Dialog']/@name"));
            Assert.Equal("color", Host.Value(response, "//dialogs/dialog/form/formAttribute/@name"));
            Assert.Equal("c1", Host.Value(response, "//ServerApiOutput/TableData/o[@name='T']/a[@name='ColumnNames']"));
            Assert.Equal("y", Host.Value(response, "//ServerApiOutput/TableData/o[@name='T']/row[2]/a[@name='c1']"));
            Assert.Equal("v", Host.Value(response, "//function/a[@name='k']"));
            // The OBID read here is B's, from SetItemsToReturn, not A's from the request node.
            Assert.Equal(B, Host.Value(response, "//o/a[@name='OBID']"));
        }

        [Fact]
        public void DialogUpdateAnswersDialogAndTableValuesAsTheMethodSetsThem()
        {
            var store = Store();
            // Values sets a dialog value and a table cell that hold the XML-special characters
            // "&", "<" and ">".
            Host.Method(store, "Values", @"
using (var api = new PwbServerApi(this)) {
  var primary = PwbServerAddin.PwbApi.DlgOrdinal.Primary; string cls = ""Part"", form = ""F2"", ctx = """";
  api.GetDynDlgFromClient(ref primary);
  var output = api.CreateNewDynDlg(ref primary, ref cls, ref form, ref ctx);
  output.BeginDialog(""Title""); output.AddAttributeValues(new Dictionary<string, string> { { ""name"", ""A & B"" } }, new Dictionary<string, List<string>>()); output.EndDialog();
  api.SetDynDlgOutputInfo(ref primary, ref output);
  var table = new PwbServerAddin.PwbApi.TableContent(""T"");
  table.SetColumnNames(new List<string> { ""c1"" }); table.SetNlsValueColumns(new List<string> { ""c1"" });
  table.AddRow(""r1"", new Dictionary<string, string> { { ""c1"", ""<x> & y"" } });
  api.SetTableContentData(table);
  return api.GetResultItem();
}");
            XmlElement response = Host.Send(store, Call("DialogUpdate", "Values", "", "<d key='Primary' class='Part' form='F1'/>" + Node(A)));

            // Both values come back unchanged as text, so the answer escapes them rather than
            // splicing them in as markup.
            Assert.Equal("A & B", Host.Value(response, "//dlgValues/o/a[@name='name']"));
            Assert.Equal("<x> & y", Host.Value(response, "//ServerApiOutput/TableData/o[@name='T']/row/a[@name='c1']"));
        }

        [Fact]
        public void NodelistInfoPairsNodesWithDialogsAndSkriptApiPassesTheFunctionsValues()
        {
            var store = Store();
            // Nodes and d elements are paired by position, so the second call gets B with the qty
            // 2 dialog as its Attributes. The ":more" suffix on the method name still leads to
            // Echo running.
            XmlElement response = Host.Send(store, Call("NodelistInfo", "Echo:more", "", Node(A) + Node(B) + "<d><a name='qty'>1</a></d><d><a name='qty'>2</a></d>"));
            // NodelistInfo answers no nodes at all, even though two were sent.
            Assert.Null(response.SelectSingleNode("//o"));
            Assert.Contains("Id=" + B + ";", Messages(response)[1].InnerText);
            Assert.Contains(";Attributes=<Item isNew=\"1\" isTemp=\"1\"><qty>2</qty></Item>;", Messages(response)[1].InnerText);

            // SkriptApi sends no nodes, so Id and the dialog properties stay empty. The function's
            // a elements reach Attributes as name=value pairs joined by pipes.
            response = Host.Send(store, Call("SkriptApi", "Echo", "", "<a name='p1'>v1</a><a name='p2'>v2</a>"));
            Assert.Equal("Id=;Type=;DialogAttributes=;ObjectAttributes=;Attributes=p1=v1!p2=v2;extra=;", Host.Value(response, "//pdmMessage"));
        }

        [Fact]
        public void TheMethodsServerApiLoadsTheRequestsServerConfiguration()
        {
            var store = Store();
            // Adds a second configuration, Other, whose own MaxQueryResults setting is 7.
            Host.Aml(store, "<AML><Item type='PwbConfiguration' action='add'><pwb_name>Other</pwb_name><Relationships><Item type='PwbConfigurationToSetting' action='add'><related_id><Item type='PwbSetting' action='add'><pwb_name>MaxQueryResults</pwb_name><pwb_value>7</pwb_value></Item></related_id></Item></Relationships></Item></AML>");
            Host.Method(store, "Config", @"
using (var api = new PwbServerApi(this)) {
  api.AddMessageToUser(""max="" + api.GetSessionInfoDictionary()[""MaxQueryResults""]);
  return api.GetResultItem();
}");
            // serverConfig on the request selects that configuration, and GetSessionInfoDictionary
            // inside the Method reads its setting.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA' serverConfig='Other'><function name='callServerMethod' information='MethodType-SkriptApi|Config'/></request>");
            Assert.Equal("max=7", Host.Value(response, "//pdmMessage"));
        }

        [Fact]
        public void MistakesInTheCallFaultOrAreReported()
        {
            var store = Store();
            // "Echo|x" gives the information three pipe-separated parts, which faults with "!= 2".
            Assert.Contains("!= 2", Host.Fault(store, Call("ContextAction", "Echo|x", "", Node(A))));
            // Replacing "MethodType-|" with "|" leaves the information as "|Echo", whose method
            // type is empty.
            Assert.Contains("MethodType is empty", Host.Fault(store, Call("", "Echo", "", Node(A)).Replace("MethodType-|", "|")));
            Assert.Contains("MethodName is empty", Host.Fault(store, Call("ContextAction", "", "", Node(A))));
            Assert.Contains("Problem with calling server method 'Missing'", Host.Fault(store, Call("SkriptApi", "Missing", "", "")));
            // An unknown method type neither faults nor answers any messages or nodes.
            Assert.Empty(Host.Send(store, Call("Unknown", "Echo", "", Node(A))).SelectNodes("//pdmMessage|//o"));

            // A node whose id is not in the store yields an ERROR message, while the Method still
            // runs for B.
            XmlElement response = Host.Send(store, Call("ContextAction", "Echo", "", Node("F0000000000000000000000000000009") + Node(B)));
            Assert.Equal("Item of type 'Part' does not exist !", Host.Value(response, "//pdmMessage[@type='ERROR']"));
            Assert.StartsWith("Id=" + B + ";", Host.Value(response, "//pdmMessage[@type='INFORMATION']"));
        }

        [Fact]
        public void GetMethodResultAnswersTheMethodsTextOrItems()
        {
            var store = Store();
            // Text reads x and y as properties taken from the escaped XML in MethodItemBody. Parts
            // runs a like query on item_number.
            Host.Method(store, "Text", @"return this.getInnovator().newResult(""got "" + this.getProperty(""x"") + this.getProperty(""y""));");
            Host.Method(store, "Parts", @"Item q = this.getInnovator().newItem(""Part"", ""get""); q.setProperty(""item_number"", this.getProperty(""x"")); q.setPropertyCondition(""item_number"", ""like""); return q.apply();");

            // The body is escaped XML inside the request, so x and y arrive as properties 1 and 2,
            // and Text returns "got 12" as the Result.
            XmlElement response = Host.Send(store, MethodResult("Text", "&lt;x&gt;1&lt;/x&gt;&lt;y&gt;2&lt;/y&gt;"));
            Assert.Equal("got 12", Host.Value(response, "//Result"));
            // "P-%" as a like pattern matches both P-A and P-B, so both parts are answered as
            // nodes.
            response = Host.Send(store, MethodResult("Parts", "&lt;x&gt;P-%&lt;/x&gt;"));
            Assert.Equal(2, response.SelectNodes("//o[a[@name='item_number']='P-A' or a[@name='item_number']='P-B']").Count);
        }

        [Fact]
        public void GetMethodResultWithAdditionalInformationHandsItOnAndAnswersTheMessages()
        {
            var store = Store();
            // Info sees the body, the AdditionalInformation value and the configuration name as
            // properties. It returns InfoMessages, ErrorMessages and resultSuccess.
            Host.Method(store, "Info", @"
Item result = this.getInnovator().newItem();
result.setProperty(""InfoMessages"", this.getProperty(""InputAttrXmlString"") + ""/"" + this.getProperty(""AdditionalInfoXmlString"") + ""/"" + this.getProperty(""PwbConfigurationItemName""));
result.setProperty(""ErrorMessages"", ""minor"");
result.setProperty(""resultSuccess"", ""true"");
return result;");
            XmlElement response = Host.Send(store, MethodResult("Info", "body", "<a name='AdditionalInformation'>more</a>"));
            // "Configuration" is the configuration name when the request names none. InfoMessages
            // are answered as INFORMATION and ErrorMessages as WARNING.
            Assert.Equal("body/more/Configuration", Host.Value(response, "//pdmMessage[@type='INFORMATION']"));
            Assert.Equal("minor", Host.Value(response, "//pdmMessage[@type='WARNING']"));
            Assert.Equal("true", Host.Value(response, "//resultSuccess"));
        }

        [Fact]
        public void GetMethodResultOfAMethodNotInTheStoreFaults()
        {
            // No Method named Missing is registered in this store, so the call faults.
            Assert.Contains("Executed method with errors.", Host.Fault(Store(), MethodResult("Missing", "")));
        }

        /// <summary>
        /// The extra text is appended inside the o node after Method and MethodItemBody, as the
        /// Info test does with AdditionalInformation.
        /// </summary>
        static string MethodResult(string method, string body, string more = "") =>
            "<request cadClient='CATIA'><function name='getMethodResult' information='-'><o><a name='Method'>" + method + "</a><a name='MethodItemBody'>" + body + "</a>" + more + "</o></function></request>";
    }
}
