/*
 * Builds the response for a plain PDM object: one element with the object's tag, its key attribute
 * and regular attributes, and a PwbInfo container holding the object's PwbInfo entries unchanged.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;

namespace PwbServerAddin.Base.PdmNodeResponseBuilder
{
    class ObjectReponseBuilder : AbstractResponseBuilder
    {
        public ObjectReponseBuilder(Innovator InnovatorObj, PdmNode PdmNode, IDictionary<string, string> AdditionalPwbInfoAttr,
                PdmSessionInfo PdmSessionInfo, bool GetLatestGeneration, XmlDocument XmlDoc
            ) : base(InnovatorObj, PdmNode, AdditionalPwbInfoAttr, GetLatestGeneration, PdmSessionInfo, XmlDoc)
        {
        }


        /// <summary>
        /// Throws when the node is not a PdmObject; otherwise it returns a list with exactly one
        /// element.
        /// </summary>
        protected override IList<XmlElement> BuildResponse()
        {
            PdmObject PdmObject = _PdmNode as PdmObject;
            if (PdmObject == null)
            {
                throw new PwbException("InstanceRelationResponseBuilder -> " + _PdmNode.InternalItem.getID() + " is not a PDM object !", "");
            }

            XmlElement PdmObjectXml = _XmlDoc.CreateElement(PdmObject.MainXmlTag);

            // attribute that contains the key value
            if (_PdmSessionInfo != null && PdmObject.InternalItem != null)
            {
                // The key attribute is left out when session info or the internal Item is missing;
                // the other attributes are still written.
                AddPdmAttribute(_PdmSessionInfo.GetKeyAttribute(), PdmObject.InternalItem.getID(), ref PdmObjectXml);
            }

            // copy all regular output attributes
            foreach (KeyValuePair<string, PdmAttrValue> attribIterator in PdmObject.PdmAttrDictIterator)
            {
                AddPdmAttribute(attribIterator.Key, attribIterator.Value, ref PdmObjectXml);
            }

            // The PwbInfo container is added after the regular attributes, so it is the last child
            // of the element.
            XmlElement PwbInfoXml = CreatePwbInfoElement(ref PdmObjectXml);

            foreach (KeyValuePair<string, KeyValuePair<string, string>> PwbAttribKvpair in PdmObject.PwbInfoAttrIterator)
            { 
                string pwbKeyVal = PwbAttribKvpair.Key;
                string attrName = PwbAttribKvpair.Value.Key;
                string updateDirection = PwbAttribKvpair.Value.Value;
                AddPwbInfoAttribute(pwbKeyVal, attrName, updateDirection, ref PwbInfoXml);
            }

            List<XmlElement> retVal = new List<XmlElement>();
            retVal.Add(PdmObjectXml);
            return retVal;
        }
    }
}
