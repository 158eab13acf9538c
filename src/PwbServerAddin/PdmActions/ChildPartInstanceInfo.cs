using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Class for the information about an child item part instance
    /// </summary>
    internal class ChildPartInstanceInfo
    {
        #region Attributes

        /// <summary>
        /// Holds the name, placement matrix and attributes of one child part instance in an
        /// assembly.
        /// </summary>
        private string _InstanceName;

        private string _OrigInstanceName;

        private string _TrafoMatrix;

        private string _InstanceDescription;

        private string _ChildPartType;

        private string _ChildPartId;

        /// <summary>
        /// Defaults to an empty string, so readers get "" rather than null until an id is set.
        /// </summary>
        private string _LatestChildPartId = "";

        private Item _InstRelItem;

        private readonly PdmSessionInfo _PdmSessionInfoObj;

        #endregion

        /// <summary>
        /// Constructor for child part instance info object from an xml element.
        /// The xml element is typically the information about a child part instance from the 'AddItems' request function
        /// </summary>
        /// <param name="XmlElementObj">xml element is typically the information about a child part instance from the 'AddItems' request function</param>
        /// <param name="PdmSessionInfoObj">PdmSessionInfo object for providing customer specific information</param>
        public ChildPartInstanceInfo(XmlElement XmlElementObj, PdmSessionInfo PdmSessionInfoObj)
        {
            XmlUtil pXmlUtilObj = new XmlUtil();

            this._PdmSessionInfoObj = PdmSessionInfoObj;

            // The session info must already be assigned before this call, because the matrix and
            // attribute names are read from it.
            GetInstanceInformationFromXmlElement(pXmlUtilObj, XmlElementObj, out this._InstanceName, out this._TrafoMatrix, out this._InstanceDescription);

            this._ChildPartType = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj, "a[@name=\"Class\"]");
            this._ChildPartId = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj, "a[@name=\"OBID\"]");

            this.ChildPartAttributes = new Dictionary<string, string>();
            foreach (XmlElement pAttrElement in pXmlUtilObj.GetChildXmlElements(XmlElementObj, "a"))
            {
                string pAttrName = pAttrElement.GetAttribute("name");
                // PwbInfo, Class and OBID are kept out of the attribute dictionary; Class and OBID
                // are stored in their own fields.
                if (pAttrName == "PwbInfo" || pAttrName == "Class" || pAttrName == "OBID")
                    continue;
                ChildPartAttributes.Add(pAttrElement.GetAttribute("name"), pAttrElement.InnerText);
            }


            // for the custom method check relationship instance creation attributes
            // we will need to use the reference_ attributes as well
            // for now we are doing a check for either custom methods
            // if a customer of us only uses one of them they will have to adjust their custom method to reflect the correct
            // attributes or modify this into separate datasets.
            string pCustMethodRelInstCreAttrs = _PdmSessionInfoObj.CustomMethod_PreProcRelInstCreAttrs();
            string pCustMethodBomInstAttrs = _PdmSessionInfoObj.CustomMethod_PreProcBomInstAttrs();
            // The Reference_ attributes are added only when either custom pre-processing method is
            // configured.
            if (!string.IsNullOrEmpty(pCustMethodRelInstCreAttrs) || !string.IsNullOrEmpty(pCustMethodBomInstAttrs))
            {
                String sNameReference = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj,
                    _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Reference_" + _PdmSessionInfoObj.GetNomenclatureAttr() + "\"]");
                // Add throws if a plain attribute element with the same Reference_ name was
                // already copied above.
                ChildPartAttributes.Add("Reference_" + _PdmSessionInfoObj.GetNomenclatureAttr(), sNameReference);

                String sDescriptionReference = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj,
                    _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Reference_" + _PdmSessionInfoObj.GetDescriptionReferenceAttr() + "\"]");
                ChildPartAttributes.Add("Reference_" + _PdmSessionInfoObj.GetDescriptionReferenceAttr(), sDescriptionReference);

                String sDefinitionReference = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj,
                    _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Reference_" + _PdmSessionInfoObj.GetDefinitionAttr() + "\"]");
                ChildPartAttributes.Add("Reference_" + _PdmSessionInfoObj.GetDefinitionAttr(), sDefinitionReference);

                String sRevisionReference = pXmlUtilObj.GetNodeValueByXPath(XmlElementObj,
                    _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Reference_" + _PdmSessionInfoObj.GetRevisionAttr() + "\"]");
                ChildPartAttributes.Add("Reference_" + _PdmSessionInfoObj.GetRevisionAttr(), sRevisionReference);
            }
        }

        /// <summary>
        /// Constructor for child part instance info.
        /// Typically used when creating a new child node
        /// </summary>
        /// <param name="InstanceName">Instance name of child</param>
        /// <param name="TrafoMatrix">Instance transformation matrix of child</param>
        /// <param name="InstanceDescription">Instance description of child</param>
        /// <param name="ChildPartType">Item type of child</param>
        /// <param name="ChildPartId">Item id of child</param>
        /// <param name="PdmSessionInfoObj">pdm session information</param>
        public ChildPartInstanceInfo(string InstanceName, string TrafoMatrix, string InstanceDescription, string ChildPartType, string ChildPartId, PdmSessionInfo PdmSessionInfoObj)
        {
            this._InstanceName = InstanceName;
            this._TrafoMatrix = TrafoMatrix;
            this._InstanceDescription = InstanceDescription;
            this._ChildPartType = ChildPartType;
            this._ChildPartId = ChildPartId;
            this._PdmSessionInfoObj = PdmSessionInfoObj;
        }

        /// <summary>
        /// Constructor for child part instance info.
        /// Typically used for deleting a child node
        /// </summary>
        /// <param name="InstanceName">Instance name of child</param>
        /// <param name="TrafoMatrix">Instance transformation matrix of child</param>
        /// <param name="InstanceDescription">Instance description of child</param>
        /// <param name="PdmSessionInfoObj">pdm session information</param>
        public ChildPartInstanceInfo(string InstanceName, string TrafoMatrix, string InstanceDescription, PdmSessionInfo PdmSessionInfoObj)
        {
            this._InstanceName = InstanceName;
            this._TrafoMatrix = TrafoMatrix;
            this._InstanceDescription = InstanceDescription;
            // "-" marks that no child part type or id is known for this instance.
            this._ChildPartType = "-";
            this._ChildPartId = "-";
            this._PdmSessionInfoObj = PdmSessionInfoObj;
        }

        #region Attribute accessors

        /// <summary>
        /// Get/set the instance name for the child part
        /// </summary>
        public string InstanceName
        {
            get
            {
                return this._InstanceName;
            }
            set
            {
                // Every set, even with the same value, moves the current name into
                // OrigInstanceName, so it holds only the value from one step back.
                this._OrigInstanceName = this._InstanceName;
                this._InstanceName = value;
            }
        }

        /// <summary>
        /// Get the original instance name for the child part
        /// </summary>
        public string OrigInstanceName
        {
            get
            {
                return this._OrigInstanceName;
            }
        }

        /// <summary>
        /// Get/set the transformation matrix of the child part
        /// </summary>
        public string TrafoMatrix
        {
            get
            {
                return this._TrafoMatrix;
            }
            set
            {
                this._TrafoMatrix = value;
            }
        }

        /// <summary>
        /// Get/set the instance description for the child part
        /// </summary>
        public string InstanceDescription
        {
            get
            {
                return this._InstanceDescription;
            }
            set
            {
                this._InstanceDescription = value;
            }
        }

        /// <summary>
        /// Get/set the Aras item type of the child part
        /// </summary>
        public string ChildPartType
        {
            get
            {
                return this._ChildPartType;
            }
            set
            {
                this._ChildPartType = value;
            }
        }

        /// <summary>
        /// Get/set the Aras item id of the child part
        /// </summary>
        public string ChildPartId
        {
            get
            {
                return this._ChildPartId;
            }
            set
            {
                this._ChildPartId = value;
            }
        }

        /// <summary>
        /// Get/set the Aras item id of the child part
        /// </summary>
        public string LatestChildPartId
        {
            get
            {
                return this._LatestChildPartId;
            }
            set
            {
                this._LatestChildPartId = value;
            }
        }

        /// <summary>
        /// Get/set Aras ItemsRelationship of the child part
        /// </summary>
        public Item InstRelItem
        {
            get
            {
                return this._InstRelItem;
            }
            set
            {
                this._InstRelItem = value;
            }
        }

        /// <summary>
        /// Get/set attributes passed for a child part.  This is information that is relevant along with the Numbers from the cad drawing. 
        /// </summary>
        public IDictionary<string, string> ChildPartAttributes { get; set; }
        
        #endregion

        /// <summary>
        /// Debug output of class as string
        /// </summary>
        /// <returns>Part type and part id of child, child instance name, transformation matrix and instance description</returns>
        public override string ToString()
        {
            StringBuilder pStringBuilder = new StringBuilder("'" + this.ChildPartType + "'/'");
            pStringBuilder.Append(this.ChildPartId + "'/'");
            pStringBuilder.Append(this.InstanceName + "'/'");
            pStringBuilder.Append(this.TrafoMatrix + "'/'");
            pStringBuilder.Append(this.InstanceDescription + "'");
            return pStringBuilder.ToString();
        }

        /// <summary>
        /// Get child instance data from provided xml element
        /// </summary>
        /// <param name="XmlUtilObj">Xml utility class with predefined XPath expressions</param>
        /// <param name="XmlElementObj">Input xml element with information about ChildInstanceId and transformation matrix</param>
        /// <param name="CadInstanceName">Instance name of the child</param>
        /// <param name="TrafoMatrix">Instance transformation matrix of child</param>
        /// <param name="CadInstanceDescription">Instance description of the child</param>
        private void GetInstanceInformationFromXmlElement(XmlUtil XmlUtilObj, XmlElement XmlElementObj, out string CadInstanceName, out string TrafoMatrix, out string CadInstanceDescription)
        {
            ArasUtilBase pArasUtilObj = new ArasUtilBase();

            pArasUtilObj.CheckForNull(XmlElementObj, "Parameter XmlElementObj is null.");

            if (_PdmSessionInfoObj != null)
            {
                this._PdmSessionInfoObj.WriteLine("ChildPartInstanceInfo.GetInstanceInformationFromXmlElement -> XmlElementObj:\n" + XmlElementObj.OuterXml + "\n", 1);
            }

            string pNewCadInstanceName = XmlUtilObj.GetNodeValueByXPath(XmlElementObj, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"" + this._PdmSessionInfoObj.GetInstanceNamesPwbInfoAttr() + "\"]");
            // The plural instance-names attribute is preferred; the singular one is used only when
            // the plural one is absent.
            if (pNewCadInstanceName == null)
            {
                pNewCadInstanceName = XmlUtilObj.GetNodeValueByXPath(XmlElementObj, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"" + this._PdmSessionInfoObj.GetInstanceNamePwbInfoAttr() + "\"]");
            }
            CadInstanceName = pArasUtilObj.TrimString(pNewCadInstanceName);

            string pMatrixTag = this._PdmSessionInfoObj.GetMatrixTag();
            string pMatrixAttrName = this._PdmSessionInfoObj.GetMatrixAttrName();
            // The sixteen matrix cells are joined row by row (11,12,13,14,21 … 44) with single
            // spaces; for example an identity matrix gives "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1".
            StringBuilder pTrafoMatrix = new StringBuilder();
            
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "11\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "12\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "13\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "14\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "21\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "22\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "23\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "24\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "31\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "32\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "33\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "34\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "41\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "42\"]")) + " ");
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "43\"]")) + " ");
            // The last cell has no trailing space, so a full matrix holds exactly 15 separators.
            pTrafoMatrix.Append(pArasUtilObj.TrimString(XmlUtilObj.GetNodeValueByXPath(XmlElementObj, pMatrixTag + "/a[@name=\"" + pMatrixAttrName + "44\"]")));
            TrafoMatrix = pTrafoMatrix.ToString();

            // no support for instance description at the moment
            CadInstanceDescription = "";
        }
    }
}
