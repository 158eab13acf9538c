/*
 * Appends a relationToDelete element to a response function element, so the client is told the id
 * of a relation to remove. The id goes either into the element's text or into a key attribute.
 */
using System.Xml;

using PwbServerAddin.Base;
using Aras.IOM;

namespace PwbServerAddin.PdmActions
{
    internal class SyncPdmUtil
    {
        public void AddRelationToRemoveAtClient(string relIdToRemove
            , ref XmlElement responseFunctionXmlElement, bool relKeyAsTextContent = true
            )
        {
            XmlDocument xmlDoc = responseFunctionXmlElement.OwnerDocument;

            XmlElement relationToDeleteXmlEl = xmlDoc.CreateElement("relationToDelete");
            responseFunctionXmlElement.AppendChild(relationToDeleteXmlEl);
            // The default true yields <relationToDelete>id</relationToDelete>; false yields
            // <relationToDelete key="id"/>.
            if (relKeyAsTextContent)
            {
                XmlText relationKeyTextNode = xmlDoc.CreateTextNode(relIdToRemove); // create a text node
                relationToDeleteXmlEl.AppendChild(relationKeyTextNode);
            }
            else
            {
                relationToDeleteXmlEl.SetAttribute("key", relIdToRemove); // add attribute
            }
        } // AddRelationToRemoveAtClient

    } // class SyncPdmUtil
}
