/*
 * For each "o" element, looks up the object by its OBID and mapped Class attributes, runs the
 * PdmObject2 calls that produce user messages and lists of removed object ids, relation ids and
 * display names, and writes these as objectToDelete and relationToDelete tags. Each element that
 * succeeds also adds a return element with the status text. A PwbException for one element is
 * reported as an error message and the loop moves on to the next element. Other exceptions leave
 * the method.
 */
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class DeleteNewestCadDocGenerationAction : PdmAction
    {
        public DeleteNewestCadDocGenerationAction(Innovator CurrentInnovator, System.Xml.XmlElement CurrentRequestFunctionElement, PdmSessionInfo registeredPreWindchillSettings, ref PwbArasCommon.TempFileWriter Logger) :
            base(CurrentInnovator, CurrentRequestFunctionElement, registeredPreWindchillSettings, ref Logger)
        {

        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("DelNewestCadDocGeneration.PerformAction", true);
            foreach (System.Xml.XmlNode customDeleteXmlNode in RequestElement.SelectNodes("o"))
            {
                // Both values are read from "a" child elements selected by their name attribute.
                string OBID = XmlQuery.GetSingleNodeValue(customDeleteXmlNode, "a[@name=\"OBID\"]");
                LogWriter.WriteLine("DelNewestCadDocGeneration.PerformAction : OBID=[" + OBID + "]", true);

                string ClassAttr = XmlQuery.GetSingleNodeValue(customDeleteXmlNode, "a[@name=\"Class\"]");
                string PdmClass = ClassNameMapper.GetMainClass(ClassAttr);
                LogWriter.WriteLine("DelNewestCadDocGeneration.PerformAction : PdmClass=[" + PdmClass + "]", true);

                try
                {
                    Item objItem = Innovator.getItemById(PdmClass, OBID);
                    // A missing object throws inside the try, so it is reported like any other
                    // PwbException for this element.
                    ArasHelper.RequireItem(objItem, "Object of type '" + PdmClass + "' does not exist.", null);

                    PdmObject2 preWindchillAction = new PdmObject2(Innovator, SessionInfo, ref objItem, ref LogWriter);
                    // The returned item must be present before any message or id is collected.
                    Item affectedItem = preWindchillAction.GetPdmClass();

                    ArasHelper.RequireItem(affectedItem);

                    string ItemQueryType = preWindchillAction.CurrentItem();
                    if (!ArasHelper.IsNullOrEmpty(ItemQueryType))
                    {
                        this.ShowInformation(ItemQueryType);
                    }

                    foreach (TypedMessage message in ((PdmNodeBase)preWindchillAction).GetChildren())
                    {
                        this.ShowMessage(message.GetText(), message.GetMessageType());
                    }

                    // These lists are fetched only after the messages above were shown, and are
                    // written in the order objects, relations, names.
                    System.Collections.Generic.List<string> obj_ids = preWindchillAction.Reload();
                    System.Collections.Generic.List<string> rel_ids = preWindchillAction.HasPendingChanges();
                    System.Collections.Generic.List<string> obj_displayNames = preWindchillAction.RefreshAttributes();

                    // build the <delete> XML-response
                    foreach (string obj_id in obj_ids)
                    {
                        this.AddCustomTagToResponse("objectToDelete", obj_id);
                    }
                    foreach (string rel_id in rel_ids)
                    {
                        this.AddCustomTagToResponse("relationToDelete", rel_id);
                    }
                    foreach (string obj_name in obj_displayNames)
                    {
                        this.ShowInformation("Deleted PDM object " + obj_name + ".");
                    }

                    // Add return status element
                    System.Xml.XmlElement returnElm = ResponseDocument.CreateElement("return");
                    ResponseElement.AppendChild(returnElm);
                    System.Xml.XmlText returnMsgText = ResponseDocument.CreateTextNode("DELETED_NEWEST_VERSION_OF_FILE");
                    returnElm.AppendChild(returnMsgText);
                }
                catch (PwbArasCommon.PwbException ex)
                {
                    // The exception's error item is preferred for reporting; a plain message is
                    // the fallback.
                    Aras.IOM.Item errItem = ex.ErrorItem;
                    if (errItem != null)
                    {
                        this.ReportItemError(errItem);
                    }
                    else
                    {
                        this.ShowMessage(ex.Message, MessageType.Error);
                    }
                }
            }

            return ResponseFunction;
        }
    }
}
