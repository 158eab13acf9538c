/*
 * Holds the data read by CAD synchronization. RelationshipData takes one relationship XML element:
 * named "a" children give its id, class, both end ids and classes and a relation key. An optional
 * "d" child supplies attribute pairs. An optional "leftObject" child wraps an "o" element as a
 * VersionedItemInfo. The two mapping classes each build a fresh instance from an Innovator Item's
 * properties, trying the pwb_catia_* property first and then the pwb_cad_* one. QueryResult keeps
 * a list of Items together with the type and the external condition it was queried for.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

using Aras.IOM;

using PwbServerAddin.Base;


namespace CadSync {
    /// <summary>
    /// This class is used by the export pipeline, to store Catia relationship information
    /// </summary>
    internal class RelationshipData {
        /// <summary>
        /// These fields are set only in the constructor and are exposed read-only through the
        /// properties below.
        /// </summary>
        private string objectId;
        private string classification;
        private string leftItemId;
        private string leftClassification;
        private string rightItemId;
        private string rightClassification;
        private string pwbRelationKey;
        /// <summary>
        /// Never null after construction: an empty dictionary is assigned when the element has no
        /// "d" child.
        /// </summary>
        private IDictionary<string, string> dialogAttrDict;
        /// <summary>
        /// Null when the element has no "leftObject" child, or when that child has no "o" element.
        /// </summary>
        private VersionedItemInfo leftObject;

        public RelationshipData(XmlElement XmlElement)
        {
            ArasUtilities myUtil = new ArasUtilities();
            // The element is checked before any XPath is run against it.
            myUtil.RequireNotNull(XmlElement);

            PdmActions.XmlUtils util = new PdmActions.XmlUtils();

            this.objectId = util.GetSingleNodeValue(XmlElement, "a[@name=\"OBID\"]");
            this.classification = util.GetSingleNodeValue(XmlElement, "a[@name=\"Class\"]");
            this.leftItemId = util.GetSingleNodeValue(XmlElement, "a[@name=\"Left\"]");
            this.leftClassification = util.GetSingleNodeValue(XmlElement, "a[@name=\"Class1\"]");
            this.rightItemId = util.GetSingleNodeValue(XmlElement, "a[@name=\"Right\"]");
            this.rightClassification = util.GetSingleNodeValue(XmlElement, "a[@name=\"Class2\"]");
            this.pwbRelationKey = util.GetSingleNodeValue(XmlElement, "a[@name=\"PwbRelationKey\"]");


            // Only the first "d" child is read. Its attributes are collected by ReadAttributes.
            XmlNode XmlElementNode1 = XmlElement.SelectSingleNode("d");
            if (XmlElementNode1 != null) this.dialogAttrDict = util.ReadAttributes(XmlElementNode1, null, null, false);
            else this.dialogAttrDict = new Dictionary<string, string>();

            XmlNode XmlElementNode2 = XmlElement.SelectSingleNode("leftObject");
            if (XmlElementNode2 != null) this.leftObject = this.LoadLeftObject(XmlElementNode2);
            else this.leftObject = null;
        }

        /// <summary>
        /// Uses the first "o" child. It returns null when there is none and throws
        /// ArgumentException when the node found is not an XmlElement.
        /// </summary>
        private VersionedItemInfo LoadLeftObject(XmlNode XmlElementNode)
        {
            XmlNode itemNode = XmlElementNode.SelectSingleNode("o");

            if (itemNode == null) return null;

            if (itemNode is XmlElement)
                return new VersionedItemInfo((XmlElement)itemNode);
            else throw new ArgumentException("Cannot load left object: Node + '" + itemNode.OuterXml + "' is not an XmlElement");
        }

        public string ObjectId
        {
            get { return this.objectId; }
        }
        public string ClassName
        {
            get { return this.classification; }
        }
        public string LeftId
        {
            get { return this.leftItemId; }
        }
        public string LeftClassName
        {
            get { return this.leftClassification; }
        }
        public string RightId
        {
            get { return this.rightItemId; }
        }
        public string RightClassName
        {
            get { return this.rightClassification; }
        }
        public string RelationKey
        {
            get { return this.pwbRelationKey; }
        }
        public IDictionary<string, string> Attributes
        {
            get { return this.dialogAttrDict; }
        }
        public VersionedItemInfo LeftObject
        {
            get { return this.leftObject; }
        }
    }
}

namespace Mappings {
    internal class CatiaNameMapping : MappingAttribute {
        private string catiaCqType;


        public string CatiaName
        {
            get { return this.catiaCqType; }
            private set { this.catiaCqType = value; }
        }

        /// <summary>
        /// Returns a new mapping and leaves this instance unchanged; inn is not read. CatiaName is
        /// taken from pwb_catia_name, or from pwb_cad_name when the first read gives null.
        /// </summary>
        public CatiaNameMapping FromItem(Item item, Innovator inn)
        {
            CatiaNameMapping att = new CatiaNameMapping();
            att.RelationType = item.getProperty("pwb_relation_type");
            att.InnovatorName = item.getProperty("pwb_innovator_name");
            att.Direction = item.getProperty("pwb_direction");

            att.CatiaName = item.getProperty("pwb_catia_name");
            if (att.CatiaName == null)
            {
                // for backwards compatibility
                att.CatiaName = item.getProperty("pwb_cad_name");
            }

            return att;
        }
    }

    internal class CatiaLabelMapping : MappingAttribute {
        private string catiaCqName;


        public string CatiaLabel
        {
            get { return this.catiaCqName; }
            private set { this.catiaCqName = value; }
        }

        /// <summary>
        /// Works like CatiaNameMapping.FromItem, but also copies Group from pwb_group, which has no
        /// fallback property. The label falls back to pwb_cad_label only when pwb_catia_label reads
        /// as null.
        /// </summary>
        public CatiaLabelMapping FromItem(Item item, Innovator inn)
        {
            CatiaLabelMapping att = new CatiaLabelMapping();
            att.RelationType = item.getProperty("pwb_relation_type");
            att.InnovatorName = item.getProperty("pwb_innovator_name");
            att.Direction = item.getProperty("pwb_direction");

            att.CatiaLabel = item.getProperty("pwb_catia_label");
            att.Group = item.getProperty("pwb_group");
            if (att.CatiaLabel == null)
            {
                // for backwards compatibility
                att.CatiaLabel = item.getProperty("pwb_cad_label");
            }

            return att;
        }
    }
}

namespace PdmActions {
    /// <summary>
    /// This class is used as a wrapper for a list of Innovator objects, 
    /// so we can keep track of the type it was invoked for and its external condition
    /// </summary>
    internal class QueryResult {
        /// <summary>
        /// Starts as an empty list. SetItems can replace it with any list, including null.
        /// </summary>
        private List<Item> _ItemList;
        private string _Type;
        private string _ExternalConditionAttrName;
        private string _ExternalConditionAttrValue;
        private string _Information;

        /// <summary>
        /// The external condition name, its value and the information all start as empty strings.
        /// </summary>
        public QueryResult(string Type) {
            this._Type = Type;
            this._ExternalConditionAttrName = "";
            this._ExternalConditionAttrValue = "";
            this._Information = "";
            this._ItemList = new List<Item>();
        }

        public QueryResult(string Type, string ExternalConditionAttrName, string ExternalConditionAttrValue, string Information)
        {
            this._Type = Type;
            this._ExternalConditionAttrName = ExternalConditionAttrName;
            this._ExternalConditionAttrValue = ExternalConditionAttrValue;
            this._Information = Information;
            this._ItemList = new List<Item>();
        }

        public string TypeName()
        {
            return _Type;
        }

        public string Information()
        {
            return _Information;
        }

        /// <summary>
        /// Returns the type and both external condition parts in one call.
        /// </summary>
        public void GetParts(out string Type, out string ExternalConditionAttrName, out string ExternalConditionAttrValue)
        {
            Type = this._Type;
            ExternalConditionAttrName = this._ExternalConditionAttrName;
            ExternalConditionAttrValue = this._ExternalConditionAttrValue;
        }

        /// <summary>
        /// For example, type "Part", name "a", value "b" and three items give &lt;'Part' / 'a' /
        /// 'b', size:3&gt;. The size reads "null" after SetItems(null).
        /// </summary>
        public override string ToString()
        {
            string sizeString = "null";
            if (this._ItemList != null) {
                sizeString = this._ItemList.Count.ToString();
            }

            return "<'" + this._Type + "' / '" + this._ExternalConditionAttrName + "' / '" + this._ExternalConditionAttrValue + "', size:" + sizeString + ">";
        }

        public List<Aras.IOM.Item> Items
        {
            get { return _ItemList; }
        }

        /// <summary>
        /// Keeps the caller's list object itself, so later changes to that list show through Items.
        /// </summary>
        public void SetItems(List<Aras.IOM.Item> _ItemList)
        {
            this._ItemList = _ItemList;
        }
    }
}
