/*
 * Calls the configured sync-to-BOM server action on the item of each o element in the request and
 * lists the CAD items it returns. Every returned CAD is appended to the response as a node. A t
 * element carrying the request's id gets one c child per CAD, which lets the client map each input
 * item to its CADs. A PwbException for one item is logged and the loop moves on to the next.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.CSharp;
using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;
using Mappings;

namespace PdmActions
{
    internal class SyncBomGetCadsAction : PdmAction /* SyncForBomGetCadsForPartSet */
    {
        public SyncBomGetCadsAction(Aras.IOM.Innovator inn, System.Xml.XmlElement inData, PdmSessionInfo settings, ref TempFileWriter logWriter) : base(inn, inData, settings, ref logWriter)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("SyncForBomGetCadsForPartSet.PerformAction", true);

            string[] paths = new string[1] { "a" };
            
            // The configured action name is read once and used for all items.
            string type = this.SessionInfo.GetSyncToBomGetCadsForPartMethod();

            foreach (System.Xml.XmlElement objectElement in this.XmlQuery.FindChildElements(this.RequestElement, "o"))
            {
                string itemId = this.XmlQuery.GetElementValue(objectElement, paths, "name", this.GetSessionInfo2().GetKeyAttribute());
                string objectType = this.XmlQuery.GetElementValue(objectElement, paths, "name", this.GetSessionInfo2().GetClassAttribute());
                objectType = this.ClassNameMapper.GetMainClass(objectType);

                this.LogWriter.WriteLine("PdmAction.SyncForBomGetPartsForCadSet -> SourceObjectClass:'" + objectType + "', SourceObjectKey:'" + itemId + "'", true);

                // Create DataModel
                Aras.IOM.Item item = this.Innovator.newItem(objectType, type);
                item.setID(itemId);

                Aras.IOM.Item result = null;
                // The t element is added before apply, so an item whose call fails still appears
                // in the response, with no c children.
                System.Xml.XmlElement partSetElement = this.ResponseDocument.CreateElement("t");
                this.ResponseElement.AppendChild(partSetElement);
                partSetElement.SetAttribute("partId", itemId);

                try
                {
                    result = item.apply();
                    this.ArasHelper.RequireItem(result);
                }
                catch (PwbArasCommon.PwbException e)
                {
                    this.LogWriter.WriteLine(e.Message, true);
                    // Only a PwbException, such as one raised by RequireItem, is skipped. Other
                    // exceptions from apply leave the method.
                    continue;
                }
                int itemCount = result.getItemCount();
                for (int i = 0; i < itemCount; i++)
                {
                    Aras.IOM.Item cadItem = result.getItemByIndex(i);
                    PdmObject2 cadObject = new PdmObject2(this.Innovator, this.SessionInfo, ref cadItem, ref this.LogWriter);
                    this.ResponseBuilder.AppendNode(cadObject, ref this.ResponseElement);

                    System.Xml.XmlElement cadSetElement = this.ResponseDocument.CreateElement("c");
                    partSetElement.AppendChild(cadSetElement);
                    // The c element records the id of the node just appended, which links that
                    // node back to this t element.
                    cadSetElement.SetAttribute("cadid", ((PdmNodeBase)cadObject).CurrentItem().getID());
                }
            }
            return this.ResponseFunction;
        }

    }
}
