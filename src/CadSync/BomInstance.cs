/*
 * Turns one XML element describing a BOM or instance entry into string properties and a dialog
 * dictionary, all filled during construction. Plain attributes come straight from the element.
 * Each "a" node under dialog/d becomes a name-to-values entry. The "a" nodes under
 * correspondingPdmNode supply the main type and sub type, the relation key and the expanded
 * configuration name. The session info decides which attribute names count as the class attribute
 * and the key. ToString gives a one-line summary for logs.
 */
using System.Collections.Generic;
using PwbArasCommon;
using System.Xml;
using PdmActions;

namespace CadSync
{
    class BomInstance
    {
        /// <summary>
        /// Created up front so the constructor can Add to it directly. Dictionary.Add throws on a
        /// repeated dialog name.
        /// </summary>
        private IDictionary<string, List<string>> dialogs = new Dictionary<string, List<string>>();
        private string configName;
        private string instanceName1;
        private string instanceName2;
        private string isBom;
        private string isInstance;
        private string key;
        private string mainType;
        private string parentNumber;
        private string subType;
        private TempFileWriter tempFileWriter;
        /// <summary>
        /// Read in the constructor to get the class attribute name and the key attribute name, and
        /// to check whether separate relations for instances are in use.
        /// </summary>
        private PdmSessionInfo sessionInfo;

        public BomInstance(TempFileWriter t, PdmSessionInfo sessionInfoObj, XmlElement xmlElement)
        {
            tempFileWriter = t;
            sessionInfo = sessionInfoObj;
            XmlUtils profileXmlParser = new XmlUtils();
            PdmNodeUtil h = new PdmNodeUtil();
            // XmlElement.GetAttribute returns an empty string, not null, when the attribute is
            // missing, so these five properties are never null after construction.
            IsBom = xmlElement.GetAttribute("isBom");
            IsInstance = xmlElement.GetAttribute("isInstance");
            ParentPartNumber = xmlElement.GetAttribute("parentPartNumber");
            InstanceName1 = xmlElement.GetAttribute("instanceName1");
            InstanceName2 = xmlElement.GetAttribute("instanceName2");

            // Only the first "d" child under the first "dialog" child is read. When either node is
            // missing, Dialogs stays empty.
            XmlNode dialogXmlNode = xmlElement.SelectSingleNode("dialog");
            if (dialogXmlNode != null)
            {
                XmlNode dXmlNode = dialogXmlNode.SelectSingleNode("d");
                if (dXmlNode != null)
                {
                    XmlNodeList aXmlNodeList = dXmlNode.SelectNodes("a");
                    if (aXmlNodeList != null)
                    {
                        foreach (XmlNode aXmlNode in aXmlNodeList)
                        {
                            // Each "a" node must carry a name attribute, because .Value is read
                            // without a null check.
                            string name = aXmlNode.Attributes["name"].Value;
                            List<string> list = profileXmlParser.GetNodeValues(aXmlNode);
                            // A second "a" node with a name already present makes Dictionary.Add
                            // throw an ArgumentException.
                            Dialogs.Add(name, list);
                        }
                    }
                }
            }

            XmlNode correspondingPdmNodeXmlNode = xmlElement.SelectSingleNode("correspondingPdmNode");
            if (correspondingPdmNodeXmlNode != null)
            {
                // An "r" node is preferred. The "o" node is looked up only when no "r" exists, so
                // at most one of them is read.
                XmlNode oXmlNode = correspondingPdmNodeXmlNode.SelectSingleNode("r");
                if (oXmlNode == null)
                {
                    oXmlNode = correspondingPdmNodeXmlNode.SelectSingleNode("o");
                }
                // With separate relations for instances, the key attribute name is fixed to
                // PwbRelationKey instead of the session's key attribute.
                string relationshipKey = sessionInfo.GetKeyAttribute();
                // The key name is settled once, before the loop, so every "a" node is compared
                // against the same name.
                if (sessionInfo.IsUseSeparateRelationsForInstances(""))
                {
                    relationshipKey = "PwbRelationKey";
                }

                if (oXmlNode != null)
                {
                    XmlNodeList aXmlNodeList = oXmlNode.SelectNodes("a");
                    if (aXmlNodeList != null)
                    {
                        string expandedName = "PwbExpandedInConfigContext";
                        foreach (XmlNode aXmlNode in aXmlNodeList)
                        {
                            string name = aXmlNode.Attributes["name"].Value;
                            // The checks are ordinal and case-sensitive and run in this order. If
                            // the class attribute and the key share a name, the class branch wins.
                            // When several nodes match the same name, the last one overwrites the
                            // earlier ones.
                            if (name.Equals(sessionInfo.GetClassAttribute()))
                            {
                                string subTypeObj = aXmlNode.InnerText;
                                string mainTypeHelper = "";
                                string subTypeHelper = "";
                                // SplitClassPath returns its two parts through the ref strings.
                                // Both start empty, so nothing left over from before can reach
                                // MainType or SubType.
                                h.SplitClassPath(subTypeObj, ref mainTypeHelper, ref subTypeHelper);
                                MainType = mainTypeHelper;
                                SubType = subTypeHelper;
                            }
                            else if (name.Equals(relationshipKey))
                            {
                                RelationKey = aXmlNode.InnerText;
                            }
                            else if (name.Equals(expandedName))
                            {
                                ExpandedInConfig = aXmlNode.InnerText;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: IsBom "1", IsInstance "0", parent "P1", names "A" and "B", and a dialog color
        /// with values red and blue give "'1'/'0'/'P1'/'A'/'B' -&gt; color:'red'|'blue' -&gt;
        /// MainType:'…', SubType:'…', Key:'…'". ExpandedInConfig is not included.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("'" + IsBom + "'/");
            sb.Append("'" + IsInstance + "'/");
            sb.Append("'" + ParentPartNumber + "'/");
            sb.Append("'" + InstanceName1 + "'/");
            sb.Append("'" + InstanceName2 + "' ->");
            foreach (KeyValuePair<string, List<string>> kvp in Dialogs)
            {
                sb.Append(" ");
                sb.Append(kvp.Key + ":");
                int i = 0;
                foreach (string currentValue in kvp.Value)
                {
                    sb.Append($"'{currentValue}'");
                    // The pre-increment count puts "|" between values but not after the last one.
                    // With a single value, no separator appears.
                    if (++i < kvp.Value.Count)
                    {
                        sb.Append("|");
                    }
                }
            }
            sb.Append($" -> MainType:'{MainType}', ");
            sb.Append($"SubType:'{SubType}', ");
            sb.Append($"Key:'{RelationKey}'");
            return sb.ToString();
        }

        /// <summary>
        /// The public setter swaps in a different dictionary. ToString then reads whatever
        /// dictionary is current.
        /// </summary>
        public IDictionary<string, List<string>> Dialogs
        {
            get { return dialogs; }
            set { dialogs = value; }
        }

        public string IsBom
        {
            get { return isBom; }
            set { isBom = value; }
        }

        public string IsInstance
        {
            get { return isInstance; }
            set { isInstance = value; }
        }

        public string ParentPartNumber
        {
            get { return parentNumber; }
            set { parentNumber = value; }
        }

        public string InstanceName1
        {
            get { return instanceName1; }
            set { instanceName1 = value; }
        }

        public string InstanceName2
        {
            get { return instanceName2; }
            set { instanceName2 = value; }
        }

        /// <summary>
        /// Backed by the field named key. It stays null when no "a" node matches the relation key
        /// name.
        /// </summary>
        public string RelationKey
        {
            get { return key; }
            set { key = value; }
        }

        public string MainType
        {
            get { return mainType; }
            set { mainType = value; }
        }

        public string SubType
        {
            get { return subType; }
            set { subType = value; }
        }

        /// <summary>
        /// Backed by configName. It is set only from an "a" node named PwbExpandedInConfigContext.
        /// </summary>
        public string ExpandedInConfig
        {
            get { return configName; }
            set { configName = value; }
        }
    }
}
