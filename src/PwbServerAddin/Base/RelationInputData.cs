/*
 * Reads one relation description from an XML element into read-only values. These are the
 * relation's own OBID and class, the IDs and classes of its left and right ends, a relation key,
 * dialog attributes and, optionally, a complete left object. Each scalar comes from a child <a>
 * element chosen by its name attribute; dialog attributes come from a <d> child and the left
 * object from <leftObject>/<o>. All parsing happens in the constructor, and the getters only
 * return the stored values.
 */
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PwbServerAddin.Base
{
    class RelationInputData
    {
        private string _Obid;
        private string _Class;

        private string _LeftId;
        private string _LeftClass;
        private string _RightId;
        private string _RightClass;
        private string _RelationKey;

        private IDictionary<string, string> _DialogAttributes;
        
        private ObjectInputData _LeftObject;

        public RelationInputData(XmlElement RelationTag)
        {
            // The element is passed to CheckForNull before any XPath is run on it.
            ArasUtilBase ArasUtilBaseObj = new ArasUtilBase();
            ArasUtilBaseObj.CheckForNull(RelationTag);
            XmlUtil XmlUtilObj = new XmlUtil();

            _Obid = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""OBID""]");
            _Class = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""Class""]");

            _LeftId = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""Left""]");
            // Class1 and Class2 hold the classes of the ends read from Left and Right.
            _LeftClass = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""Class1""]");
            _RightId = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""Right""]");
            _RightClass = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""Class2""]");

            _RelationKey = XmlUtilObj.GetNodeValueByXPath(RelationTag, @"a[@name=""PwbRelationKey""]");

            XmlNode DialogDataNode = RelationTag.SelectSingleNode(@"d");
            // DialogAttributes is never null, because a missing <d> child yields an empty
            // dictionary.
            if (DialogDataNode != null)
            {
                _DialogAttributes = XmlUtilObj.GetAttributeNodeContent(DialogDataNode, null);
            }
            else
            {
                _DialogAttributes = new Dictionary<string, string>();
            }

            XmlNode LeftObjectNode = RelationTag.SelectSingleNode(@"leftObject");
            // LeftObject stays null when there is no <leftObject> child or no <o> inside it, so
            // callers must check it before use.
            if (LeftObjectNode != null)
            {
                _LeftObject = GetLeftObject(LeftObjectNode);
            }
            else
            {
                _LeftObject = null;
            }
        }

        private ObjectInputData GetLeftObject(XmlNode LeftObjectNode)
        {
            XmlNode ObjectDataElementNode = LeftObjectNode.SelectSingleNode(@"o");
            if (ObjectDataElementNode==null)
            {
                return null;
            }

            // The found node is parsed into an ObjectInputData. A node that is not an element is
            // rejected with an ArgumentException carrying its XML.
            if (ObjectDataElementNode is XmlElement)
            {
                return new ObjectInputData((XmlElement)ObjectDataElementNode);
            }
            throw new ArgumentException("Cannot load left object: Node + '" + ObjectDataElementNode.OuterXml + "' is not an XmlElement");
        }
        #region Getter
        public string Obid
        {
            get { return _Obid; }
        }

        public string Class
        {
            get { return _Class; }
        }

        public string LeftId
        {
            get { return _LeftId; }
        }

        public string LeftClass
        {
            get { return _LeftClass; }
        }

        public string RightId
        {
            get { return _RightId; }
        }

        public string RightClass
        {
            get { return _RightClass; }
        }

        public string RelationKey
        {
            get { return _RelationKey; }
        }

        public IDictionary<string, string> DialogAttributes
        {
            get { return _DialogAttributes; }
        }

        public ObjectInputData LeftObject
        {
            get { return _LeftObject; }
        }
        #endregion
    }
}
