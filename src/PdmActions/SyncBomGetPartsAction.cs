/*
 * Calls the configured sync-to-BOM parts action on the CAD item of each o element and lists the
 * parts it returns under a t element carrying the CAD id and the istop value. From the first
 * result item only the usePart attribute is read, and it is copied onto the t element. From the
 * second item on, each item is a part that is appended as a node and referenced by a p child. A
 * top item whose usePart is 0 ends the whole response early.
 */
using System;
using System.Xml;
using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;
using Mappings;

namespace PdmActions
{
    internal class SyncBomGetPartsAction : PdmAction /* SyncForBomGetPartsForCadSet */
    {
        public SyncBomGetPartsAction(Aras.IOM.Innovator inn, System.Xml.XmlElement inData, PdmSessionInfo settings, ref TempFileWriter logWriter) : base(inn, inData, settings, ref logWriter)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("SyncForBomGetPartsForCadSet.PerformAction", true);

            string[] paths = new string[1] { "a" };

            string type = this.SessionInfo.GetSyncToBomGetPartsForCadMethod();

            foreach (System.Xml.XmlElement objectElement in this.XmlQuery.FindChildElements(this.RequestElement, "o"))
            {
                string itemId = this.XmlQuery.GetElementValue(objectElement, paths, "name", this.GetSessionInfo2().GetKeyAttribute());
                string objectType = this.XmlQuery.GetElementValue(objectElement, paths, "name", this.GetSessionInfo2().GetClassAttribute());
                objectType = this.ClassNameMapper.GetMainClass(objectType);
                string isTop = this.XmlQuery.GetElementValue(objectElement, paths, "name", "istop");

                this.LogWriter.WriteLine("PdmAction.SyncForBomGetPartsForCadSet -> SourceObjectClass:'" + objectType + "', SourceObjectKey:'" + itemId + "', istop: '" + isTop + "'", true);

                Aras.IOM.Item item = this.Innovator.newItem(objectType, type);
                item.setID(itemId);
                // The istop value from the request is sent to the server action as an attribute of
                // the item.
                item.setAttribute("istop", isTop);

                Aras.IOM.Item result = null;
                System.Xml.XmlElement cadSetElement = this.ResponseDocument.CreateElement("t");
                this.ResponseElement.AppendChild(cadSetElement);
                cadSetElement.SetAttribute("cadid", itemId);
                cadSetElement.SetAttribute("istop", isTop);

                // A failed apply, or a failure reported by RequireItem, is not caught here, so it
                // ends the whole request.
                result = item.apply();
                this.ArasHelper.RequireItem(result);

                // usePart starts at 1 and is replaced by the first result item's attribute when
                // there is one.
                cadSetElement.SetAttribute("usePart", "1");
                int itemCount = result.getItemCount();
                if (itemCount > 0)
                {
                    string usePart = result.getItemByIndex(0).getAttribute("usePart");
                    cadSetElement.SetAttribute("usePart", usePart);
                    if (isTop.Equals("1") && usePart.Equals("0"))
                    {
                        // Returns at once, so o elements after this one get no t element and no
                        // parts.
                        return this.ResponseFunction;
                    }
                }
                // Index 0 is skipped because only its usePart attribute is read. For example,
                // three result items give two parts, at indexes 1 and 2.
                for (int i = 1; i < itemCount; i++)
                {
                    Aras.IOM.Item partItem = result.getItemByIndex(i);
                    PdmObject2 partObject = new PdmObject2(this.Innovator, this.SessionInfo, ref partItem, ref this.LogWriter);
                    this.ResponseBuilder.AppendNode(partObject, ref this.ResponseElement);

                    System.Xml.XmlElement partElement = this.ResponseDocument.CreateElement("p");
                    cadSetElement.AppendChild(partElement);
                    partElement.SetAttribute("partId", ((PdmNodeBase)partObject).CurrentItem().getID());
                }
            }
            return this.ResponseFunction;
        }
    }
}
