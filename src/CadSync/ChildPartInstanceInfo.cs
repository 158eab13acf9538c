/*
 * Keeps the identifying values of one instance (part number, revision, configuration, class name,
 * object id) plus an optional Aras Item and a free-form information string. The XML constructor
 * logs the element through the session, reads the part number from a configured properties
 * attribute, and stores a space-separated 4x4 matrix string in the revision field and an empty
 * string in the configuration field. It also copies the element's plain "a" attributes into
 * ItemAttributes2 and, when either configured pre-processing method name is set, adds four
 * Reference_ entries. The other two constructors take the values directly and leave
 * ItemAttributes2 null.
 */
namespace CadSync
{
    using System.Text;
    using System.Collections.Generic;
    using System.Xml;

    using PwbServerAddin.Base;
    using Aras.IOM;

    using PdmActions;

    class ChildPartInstanceInfo
    {
        /// <summary>
        /// Filled only by the XML constructor; the other constructors leave it null, so callers
        /// must check before reading ItemAttributes2.
        /// </summary>
        private IDictionary<string, string> itemAttributes;
        private string partNumber;
        /// <summary>
        /// Written only by the PartNumber setter, so it is null until the part number is first
        /// reassigned.
        /// </summary>
        private string previousPartNumber;
        private string revision;
        private string configuration;
        private string className;
        private string objectId;
        private Item item;
        private readonly PdmSessionInfo sessionInfo;
        /// <summary>
        /// Starts as an empty string and changes only through Information2.
        /// </summary>
        private string information = "";

        public ChildPartInstanceInfo(XmlElement XmlElementObj, PdmSessionInfo SessionInfo)
        {
            XmlUtils XmlElementUtil = new XmlUtils();
            sessionInfo = SessionInfo;
            // Must run after sessionInfo is assigned, because the helper reads tag and attribute
            // names from it. Its three outputs land in partNumber, revision (the matrix string)
            // and configuration (always empty).
            GetInstanceInformationFromXmlElement(XmlElementUtil, XmlElementObj, out partNumber, out revision, out configuration);
            // Class and OBID are kept as separate fields and are left out of ItemAttributes2
            // below.
            className = XmlElementUtil.GetSingleNodeValue(XmlElementObj, "a[@name=\"Class\"]");
            objectId = XmlElementUtil.GetSingleNodeValue(XmlElementObj, "a[@name=\"OBID\"]");
            ItemAttributes2 = new Dictionary<string, string>();

            // Every child "a" element other than PwbInfo, Class and OBID becomes an entry keyed by
            // its name attribute; Dictionary.Add throws if two such elements share a name.
            foreach (XmlElement AttributeElement in XmlElementUtil.FindChildElements(XmlElementObj, "a"))
            {
                string AttributeName = AttributeElement.GetAttribute("name");
                if (AttributeName != "PwbInfo" && AttributeName != "Class" && AttributeName != "OBID")
                {
                    ItemAttributes2.Add(AttributeElement.GetAttribute("name"), AttributeElement.InnerText);
                }
            }

            // The reference block runs when at least one of these two configured method names is
            // non-empty.
            string PostProcMethod = sessionInfo.GetPreProcRelInstCreAttrsMethod();
            string PreProcMethod = sessionInfo.GetPreProcBomInstAttrsMethod();
            if (!string.IsNullOrEmpty(PostProcMethod) || !string.IsNullOrEmpty(PreProcMethod))
            {
                // Each Reference_ value is read under the properties tag, with attribute names
                // taken from the session configuration; Add throws if the loop above already
                // stored the same key.
                string Reference1 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"Reference_" + sessionInfo.GetNomenclatureAttr() + "\"]");
                ItemAttributes2.Add("Reference_" + sessionInfo.GetNomenclatureAttr(), Reference1);
                string Reference2 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"Reference_" + sessionInfo.GetDescriptionReferenceAttr() + "\"]");
                ItemAttributes2.Add("Reference_" + sessionInfo.GetDescriptionReferenceAttr(), Reference2);
                string Reference3 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"Reference_" + sessionInfo.GetDefinitionAttr() + "\"]");
                ItemAttributes2.Add("Reference_" + sessionInfo.GetDefinitionAttr(), Reference3);
                string Reference4 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"Reference_" + sessionInfo.GetRevisionAttr() + "\"]");
                ItemAttributes2.Add("Reference_" + sessionInfo.GetRevisionAttr(), Reference4);
            }
        }

        /// <summary>
        /// Takes all identifying values directly; ItemAttributes2 stays null.
        /// </summary>
        public ChildPartInstanceInfo(string PartNumber, string Revision, string Configuration, string ClassName, string ObjectId, PdmSessionInfo SessionInfo)
        {
            partNumber = PartNumber;
            revision = Revision;
            configuration = Configuration;
            className = ClassName;
            objectId = ObjectId;
            sessionInfo = SessionInfo;
        }

        /// <summary>
        /// Uses "-" for both class name and object id, so ToString shows '-' in those two slots.
        /// </summary>
        public ChildPartInstanceInfo(string PartNumber, string Revision, string Configuration, PdmSessionInfo SessionInfo)
        {
            partNumber = PartNumber;
            revision = Revision;
            configuration = Configuration;
            className = "-";
            objectId = "-";
            sessionInfo = SessionInfo;
        }

        public string PartNumber
        {
            get
            {
                return partNumber;
            }
            set
            {
                // Saves the old value before overwriting, so PreviousPartNumber2 reflects only the
                // most recent change.
                previousPartNumber = partNumber;
                partNumber = value;
            }
        }

        public string PreviousPartNumber2
        {
            get
            {
                return previousPartNumber;
            }
        }

        public string Revision
        {
            get
            {
                return revision;
            }
            set
            {
                revision = value;
            }
        }

        public string Configuration2
        {
            get
            {
                return configuration;
            }
            set
            {
                configuration = value;
            }
        }

        public string ClassName2
        {
            get
            {
                return className;
            }
            set
            {
                className = value;
            }
        }

        public string ObjectId2
        {
            get
            {
                return objectId;
            }
            set
            {
                objectId = value;
            }
        }

        public string Information2
        {
            get
            {
                return information;
            }
            set
            {
                information = value;
            }
        }

        public Item Item2
        {
            get
            {
                return item;
            }
            set
            {
                item = value;
            }
        }

        public IDictionary<string, string> ItemAttributes2
        {
            get
            {
                return itemAttributes;
            }
            set
            {
                itemAttributes = value;
            }
        }

        /// <summary>
        /// Quotes class, object id, part number, revision and configuration and joins them with
        /// '/'; for example values C, 7, P1, A and X give 'C'/'7'/'P1'/'A'/'X'.
        /// </summary>
        public override string ToString()
        {
            string ReturnStr;
            StringBuilder ReturnStringBuilder = new StringBuilder("'" + ClassName2 + "'/'");
            ReturnStringBuilder.Append(ObjectId2 + "'/'");
            ReturnStringBuilder.Append(PartNumber + "'/'");
            ReturnStringBuilder.Append(Revision + "'/'");
            ReturnStringBuilder.Append(Configuration2 + "'");
            ReturnStr = ReturnStringBuilder.ToString();
            return ReturnStr;
        }

        private void GetInstanceInformationFromXmlElement(XmlUtils XmlElementUtil, XmlElement XmlElementObj, out string PdmId, out string Transformation, out string Comment)
        {
            ArasUtilities Parameter = new ArasUtilities();
            // Rejects a null element through RequireNotNull before any XPath lookup.
            Parameter.RequireNotNull(XmlElementObj, "Parameter XmlElementObj is null.");

            if (sessionInfo != null)
            {
                sessionInfo.WriteLog("ChildPartInstanceInfo.GetInstanceInformationFromXmlElement -> XmlElementObj:\n" + XmlElementObj.OuterXml + "\n", 1);
            }

            // The attribute named by GetInstanceNamesPwbInfoAttr is tried first;
            // GetInstanceNamePwbInfoAttr is consulted only when that lookup returns null.
            string Nr1 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"" + sessionInfo.GetInstanceNamesPwbInfoAttr() + "\"]");
            if (Nr1 == null)
            {
                // Fallback if the attribute has no value
                Nr1 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, sessionInfo.GetPropertiesTag() + "/a[@name=\"" + sessionInfo.GetInstanceNamePwbInfoAttr() + "\"]");
            }

            // The part number handed back through PdmId is the looked-up value after TrimBraces.
            PdmId = Parameter.TrimBraces(Nr1);

            // Both the matrix path and the attribute prefix come from the session; each cell name
            // is the prefix followed by a row digit and a column digit, so a prefix M gives M11
            // through M44.
            string TransformationPath = sessionInfo.GetMatrixTag();
            string MatrixAttrPrefix = sessionInfo.GetMatrixAttrName();

            string m11 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "11\"]");
            string m12 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "12\"]");
            string m13 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "13\"]");
            string m14 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "14\"]");
            string m21 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "21\"]");
            string m22 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "22\"]");
            string m23 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "23\"]");
            string m24 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "24\"]");
            string m31 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "31\"]");
            string m32 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "32\"]");
            string m33 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "33\"]");
            string m34 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "34\"]");
            string m41 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "41\"]");
            string m42 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "42\"]");
            string m43 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "43\"]");
            string m44 = XmlElementUtil.GetSingleNodeValue(XmlElementObj, TransformationPath + "/a[@name=\"" + MatrixAttrPrefix + "44\"]");

            // The sixteen cells are appended in row order, 11 to 44, separated by single spaces
            // with none after the last; cells that TrimBraces leaves as plain 1 and 0 of an
            // identity matrix yield "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1".
            StringBuilder TransformationBuilder = new StringBuilder();
            TransformationBuilder.Append(Parameter.TrimBraces(m11) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m12) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m13) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m14) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m21) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m22) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m23) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m24) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m31) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m32) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m33) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m34) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m41) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m42) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m43) + " ");
            TransformationBuilder.Append(Parameter.TrimBraces(m44));
            Transformation = TransformationBuilder.ToString();
            // The third output is always the empty string, so the XML constructor leaves
            // configuration empty.
            Comment = "";
        }

    }
}
