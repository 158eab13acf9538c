/*
 * Parses one sync-info XML element into flat string properties. Item flags and instance names come
 * from its attributes, dialog values from dialog/d/a children, and the PDM class, key and
 * expanded-context values from the correspondingPdmNode child. All parsing happens in the
 * constructor, and the PdmSessionInfo passed in decides which attribute names count as class and
 * key. ToString renders the result on one line.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;

namespace PwbServerAddin.Base
{
    class CustomSyncInfoData
    {
        private string _IsBom;
        private string _IsInstance;
        private string _ParentPartNumber;
        private string _InstanceName1;
        private string _InstanceName2;
        private string _KeyStr;
        private string _MainType;
        private string _SubType;
        private string _ExpandedInConfigContext;
        private PwbArasCommon.TempFileWriter _Log;
        private PdmSessionInfo _PdmSessionInfoObj;
        private IDictionary<string, List<string>> _Attributes =
            new Dictionary<string, List<string>>();

        /// <summary>
        /// XmlElement.GetAttribute returns an empty string for a missing attribute, so the five
        /// flag and name properties are never null after construction.
        /// </summary>
        public CustomSyncInfoData(PwbArasCommon.TempFileWriter Log, 
            PdmSessionInfo PdmSessionInfoObj, 
            XmlElement SyncInfoXmlElemObj)
        {
            _Log = Log;
            _PdmSessionInfoObj = PdmSessionInfoObj;
			PwbArasCommon.XmlUtil XmlUtilObj = new PwbArasCommon.XmlUtil();
            PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();

            this.IsBom = SyncInfoXmlElemObj.GetAttribute("isBom");
            this.IsInstance = SyncInfoXmlElemObj.GetAttribute("isInstance");
            this.ParentPartNumber = SyncInfoXmlElemObj.GetAttribute("parentPartNumber");
            this.InstanceName1 = SyncInfoXmlElemObj.GetAttribute("instanceName1");
            this.InstanceName2 = SyncInfoXmlElemObj.GetAttribute("instanceName2");

            XmlNode DialogNode, PdmNode;
            // A missing dialog, d or correspondingPdmNode child is simply skipped. In that case
            // Attributes stays empty and the PDM fields stay null.
            DialogNode = SyncInfoXmlElemObj.SelectSingleNode("dialog");
            if (DialogNode != null)
            {
                XmlNode DialogAttributesNode = DialogNode.SelectSingleNode("d");
                if (DialogAttributesNode != null)
                {
                    XmlNodeList DialogAttributeNodeList = DialogAttributesNode.SelectNodes("a");
                    if (DialogAttributeNodeList != null)
                    {
                        foreach (XmlNode DialogAttributeNode in DialogAttributeNodeList)
                        {
                            // Each a element must carry a name attribute, and names must be
                            // unique, because Dictionary.Add throws on a repeated name.
                            string name = DialogAttributeNode.Attributes["name"].Value;
                            List<string> values = 
                                XmlUtilObj.GetNodeValueList(DialogAttributeNode);
                            this.Attributes.Add(name, values);
                        }
                    }
                }   
            }

            PdmNode = SyncInfoXmlElemObj.SelectSingleNode("correspondingPdmNode");
            if (PdmNode != null)
            {
                // An r child is preferred; an o child is used only when no r child exists.
                XmlNode CatiaPdmNode = PdmNode.SelectSingleNode("r");
                if (CatiaPdmNode == null)
                {
                    CatiaPdmNode = PdmNode.SelectSingleNode("o");
                }
                string sAttributeKey = _PdmSessionInfoObj.GetKeyAttribute();
                // When instances use separate relations, the key is read from PwbRelationKey
                // instead of the session's key attribute.
                if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(""))
                {
                    sAttributeKey = "PwbRelationKey";
                }

                if (CatiaPdmNode != null)
                {
                    XmlNodeList AttrNodeList = CatiaPdmNode.SelectNodes("a");
                    if (AttrNodeList != null)
                    {
                        string sExpandedInConfigContext = "PwbExpandedInConfigContext";
                        foreach (XmlNode attr in AttrNodeList)
                        {
                            string name = attr.Attributes["name"].Value;
                            // The class check runs first, so a name matching both the class and
                            // key attribute counts as class. A repeated attribute overwrites the
                            // value taken earlier.
                            if (name.Equals(_PdmSessionInfoObj.GetClassAttribute()))
                            {
                                string sClassValue = attr.InnerText;
                                string sMainType = "";
                                string sSubType = "";
                                // Main and sub type start empty and are filled from the class
                                // value through the ref arguments.
                                pdmNodeUtil.GetPdmClassInformation(
                                    sClassValue, 
                                    ref sMainType, 
                                    ref sSubType);
                                this.MainType = sMainType;
                                this.SubType = sSubType;
                            }
                            else if (name.Equals(sAttributeKey))
                            {
                                this.KeyStr = attr.InnerText;
                            }
                            else if (name.Equals(sExpandedInConfigContext))
                            {
                                this.ExpandedInConfigContext = attr.InnerText;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example output: 'true'/'false'/'P-100'/'Inst.1'/'' -&gt; color:'red'|'blue' -&gt;
        /// MainType:'Part', SubType:'', Key:'K1'. Several values of one attribute are joined by
        /// '|'. ExpandedInConfigContext is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sa = new StringBuilder();
            sa.Append("'" + this.IsBom + "'/");
            sa.Append("'" + this.IsInstance + "'/");
            sa.Append("'" + this.ParentPartNumber + "'/");
            sa.Append("'" + this.InstanceName1 + "'/");
            sa.Append("'" + this.InstanceName2 + "' ->");
            
            foreach (KeyValuePair<string, List<string>> kvp in Attributes)
            {
                sa.Append(" ");
                sa.Append(kvp.Key + ":");
                int counter = 0;
                foreach (string val in kvp.Value)
                {
                    sa.Append("'" + val + "'");
                    if (++counter < kvp.Value.Count)
                        sa.Append("|");
                }
            }
            sa.Append(" -> MainType:'" + this.MainType + "', ");
            sa.Append("SubType:'" + this.SubType + "', ");
            sa.Append("Key:'" + this.KeyStr + "'");
            return sa.ToString();    
        }
        public IDictionary<string, List<string>> Attributes
        {
            get { return this._Attributes; }
            set { this._Attributes = value; }
        }
        public string IsBom
        {
            get { return _IsBom; }
            set { _IsBom = value; }
        }
        public string IsInstance 
        {
            get { return _IsInstance; }
            set { _IsInstance = value; }
        }
        public string ParentPartNumber
        {
            get { return _ParentPartNumber; }
            set { _ParentPartNumber = value; }
        }
        public string InstanceName1
        {
            get { return _InstanceName1; }
            set { _InstanceName1 = value; }
        }
        public string InstanceName2
        {
            get { return _InstanceName2; }
            set { _InstanceName2 = value; }
        }
        public string KeyStr
        {
            get { return _KeyStr; }
            set { _KeyStr = value; }
        }
        public string MainType
        {
            get { return _MainType; }
            set { _MainType = value; }
        }
        public string SubType
        {
            get { return _SubType; }
            set { _SubType = value; }
        }
        public string ExpandedInConfigContext
        {
            get { return _ExpandedInConfigContext; }
            set { _ExpandedInConfigContext = value; }
        }
    }
}
