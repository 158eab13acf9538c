/*
 * Holds the CAD-side data of one PSN node read from a sync request and serializes part of it back
 * to XML. After the base PdmFileNode constructor runs, the constructor finds the properties child
 * of rootElement and reads named values from its 'a' children. It then fills the user-defined
 * attribute map from three brace lists, reads the modified and activated flags from the node
 * element, and finally copies the main values into pdmAttributes. Accessor pairs let callers, such
 * as the structure node's autoname step, change the part number, file name and other values
 * afterwards. BuildXmlNode writes the current field values, while pdmAttributes keeps the values
 * from construction time.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using PdmActions;
using PwbArasCommon;

namespace Mappings
{
    internal class PsnNodeForSync : PdmFileNode
    {
        #region Fields

        /// <summary>
        /// Full file name as read from the request; CadFileName(string) can rewrite it later, as
        /// the structure node does after autonaming.
        /// </summary>
        private string cadFileName;

        /// <summary>
        /// Each of these values is read once in the constructor from an 'a' element whose name
        /// attribute matches a configured or literal name.
        /// </summary>
        private string cadPartNumber;
        private string cadRevision;
        private string cadDefinition;
        private string cadDescriptionReference;
        private string cadComponentName;
        private string originatedFromCad;
        private string originatedFromPart;
        private string contextProduct;
        private string contextProductId;
        private string cadIsBomNode;
        private string cadArchiveRootPartNumber;
        private string cadArchiveContentFileName;

        /// <summary>
        /// The two flags are taken from the incoming XML.
        /// </summary>
        private bool isModified;

        /// <summary>
        /// True unless the request's activated attribute reads false in any letter case.
        /// </summary>
        private bool isActivated;

        /// <summary>
        /// The user defined attributes, stored as key/value pairs.
        /// </summary>
        private IDictionary<string, string> userDefinedAttributes = new Dictionary<string, string>();

        #endregion

        /// <summary>
        /// The PsnNode attributes, stored as Pair<pdmAttributeName, pdmAttributeValue>
        /// </summary>
        private IDictionary<string, string> pdmAttributes = new Dictionary<string, string>();

        /// <summary>
        /// Additional values read from the ExtLink element.
        /// </summary>
        private IDictionary<string, string> xmlAttributes = new Dictionary<string, string>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="reqPsnNodeElem"></param>
        /// <param name="aras"></param>
        /// <param name="itsCfg"></param>
        /// <param name="reqArchiveElem"></param>
        /// <param name="messages"></param>
        /// <param name="pwbCmdTaskLogFileWriter"></param>
        /// <exception cref="PwbResponseBuildException">due to missing ext link element</exception>
        public PsnNodeForSync(XmlElement reqPsnNodeElem,
            Innovator aras,
            PdmSessionInfo itsCfg,
            ref XmlElement reqArchiveElem,
            ref List<TypedMessage> messages,
            ref TempFileWriter pwbCmdTaskLogFileWriter)
            : base(reqPsnNodeElem, aras, itsCfg, ref reqArchiveElem, ref messages, ref pwbCmdTaskLogFileWriter)
        {
            XmlUtils xmlUtil = new XmlUtils();

            // rootElement is inherited and must already be set by the base constructor. Only the
            // first matching child is used, and a missing one aborts construction.
            XmlElement externalLinkElem = xmlUtil.FindFirstChild(rootElement, itsCfg.GetPropertiesTag());
            if (externalLinkElem == null)
            {
                throw new PwbResponseBuildException("PsnNodeForSync -> Child element '" + itsCfg.GetPropertiesTag() + "' not found in request!");
            }

            // Each lookup uses an XPath of the form a[@name="X"] relative to the properties
            // element, with X being the configured attribute name.
            cadPartNumber = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetPartNumberPwbAttribute() + "\"]");
            cadComponentName = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetNomenclatureAttr() + "\"]");
            cadRevision = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetRevisionAttr() + "\"]");
            cadDefinition = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetDefinitionAttr() + "\"]");
            cadDescriptionReference = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetDescriptionReferenceAttr() + "\"]");

            // The three user-defined-property values are read as whole strings and split into
            // names and values by AddXmlNodeValuesFromUserDefFieldChildElements.
            string cadArchiveRootElementName = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetUdpDisplayNamesAttribute() + "\"]");
            string cadArchiveContents = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetUdpNamesAttribute() + "\"]");
            string cadArchiveFileExtension = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetUdpValuesAttribute() + "\"]");
            AddXmlNodeValuesFromUserDefFieldChildElements(cadArchiveRootElementName, cadArchiveContents, cadArchiveFileExtension);

            // The file name is stored through the setter without any change.
            CadFileName(xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetFileNamePwbAttr() + "\"]"));

            originatedFromCad = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"OriginatedFromCad\"]");
            originatedFromPart = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"OriginatedFromPart\"]");
            contextProduct = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"ContextProduct\"]");
            contextProductId = xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"ContextProductId\"]");

            // The archive root part number and content file name are read under the configured
            // instance-name and file-name keys.
            CadArchiveRootPartNumber(xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetInstanceNameAttrKey() + "\"]"));
            CadArchiveContentFileName(xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + itsCfg.GetFileNameAttrKey() + "\"]"));
            CadIsBomNode(xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"CadIsBomNode\"]"));

            //these are just read here, and passed on in the PsnNodeForSync attribute Hashtable to the PDM side
            AddExtLinkAttrToPsnNodeHashtable(xmlUtil, externalLinkElem, "CadComponentName");
            AddExtLinkAttrToPsnNodeHashtable(xmlUtil, externalLinkElem, "CadPsnSpecType");
            AddExtLinkAttrToPsnNodeHashtable(xmlUtil, externalLinkElem, "ContextProduct");
            AddExtLinkAttrToPsnNodeHashtable(xmlUtil, externalLinkElem, "ContextProductId");

            TempWriter.WriteLine("PsnNodeForSync.PsnNodeForSync -> CadArchiveRootPartNumber:'" + CadArchiveRootPartNumber() + "', CadArchiveContentFileName:'" + CadArchiveContentFileName()
                              + "'", true /*always Write*/);

            // GetAttribute returns an empty string for an absent attribute, so a missing modified
            // attribute gives false; only the text true in any letter case sets the flag.
            String isModifiedStr = reqPsnNodeElem.GetAttribute("modified");
            TempWriter.WriteLine("PsnNodeForSync.PsnNodeForSync -> IsModifiedStr: '" + isModifiedStr + "'", true /*always Write*/);
            if (isModifiedStr.ToLower() == "true")
            {
                isModified = true;
            }
            else
            {
                isModified = false;
            }

            // Here the default is reversed: a missing or empty activated attribute gives true, and
            // only the text false in any letter case clears the flag.
            String isActivatedStr = reqPsnNodeElem.GetAttribute("activated");
            TempWriter.WriteLine("PsnNodeForSync.PsnNodeForSync -> IsActivatedStr: '" + isActivatedStr + "'", true /*always Write*/);
            if (isActivatedStr.ToLower() == "false")
            {
                IsActivated(false);
            }
            else
            {
                IsActivated(true);
            }

            // Dictionary.Add throws ArgumentException on a repeated key, so the configured
            // attribute names must differ from each other and from the literal keys. The values
            // are copied as they are now; later setter calls such as WriteLog or CadRevision don't
            // change these entries.
            pdmAttributes.Add(itsCfg.GetPartNumberPwbAttribute(), RootElement());
            pdmAttributes.Add(itsCfg.GetNomenclatureAttr(), CadComponentName());
            pdmAttributes.Add(itsCfg.GetRevisionAttr(), GetContext());
            pdmAttributes.Add(itsCfg.GetDefinitionAttr(), CadDefinition());
            pdmAttributes.Add(itsCfg.GetDescriptionReferenceAttr(), CadDescriptionReference());
            pdmAttributes.Add(itsCfg.GetFileNamePwbAttr(), CadFileName());
            pdmAttributes.Add("OriginatedFromCad", originatedFromCad);
            pdmAttributes.Add("OriginatedFromPart", originatedFromPart);
            pdmAttributes.Add("ContextProduct", contextProduct);
            pdmAttributes.Add("ContextProductId", contextProductId);
            pdmAttributes.Add("CadIsBomNode", CadIsBomNode());
        }
        /// <summary>
        /// Extracts a given attribute from the PSN node, and adds it to the PsnNode extra attribute Hashtable.
        /// </summary>
        /// <param name="xmlUtil"></param>
        /// <param name="externalLinkElem"></param>
        /// <param name="attrNameToExtract"></param>
        private void AddExtLinkAttrToPsnNodeHashtable(XmlUtils xmlUtil, XmlElement externalLinkElem, string attrNameToExtract)
        {
            // Each name may be added only once, since a second call with the same name would throw
            // from Dictionary.Add.
            xmlAttributes.Add(attrNameToExtract, xmlUtil.GetSingleNodeValue(externalLinkElem, "a[@name=\"" + attrNameToExtract + "\"]"));
        }

        /// <summary>
        /// The part number of the PSN node.
        /// </summary>
        public string RootElement()
        {
            return cadPartNumber;
        }
        /// <summary>
        /// Overwrites the part number that RootElement returns and that BuildXmlNode writes;
        /// pdmAttributes keeps the old value.
        /// </summary>
        public void WriteLog(string newPartNumber)
        {
            cadPartNumber = newPartNumber;
        }

        /// <summary>
        /// The revision of the PSN node.
        /// </summary>
        public string GetContext()
        {
            return cadRevision;
        }
        /// <summary>
        /// Setter for the value that GetContext returns.
        /// </summary>
        public void CadRevision(string newRevision)
        {
            cadRevision = newRevision;
        }

        public string CadDefinition()
        {
            return cadDefinition;
        }
        public void CadDefinition(string newDefinition)
        {
            cadDefinition = newDefinition;
        }

        public string CadDescriptionReference()
        {
            return cadDescriptionReference;
        }
        public void CadDescriptionReference(string newDescriptionReference)
        {
            cadDescriptionReference = newDescriptionReference;
        }

        public string CadComponentName()
        {
            return cadComponentName;
        }
        public void CadComponentName(string newComponentName)
        {
            cadComponentName = newComponentName;
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy, so any keys a caller adds change this
        /// node's own map.
        /// </summary>
        public IDictionary<string, string> PdmAttributes()
        {
            return pdmAttributes;
        }

        /// <summary>
        /// Filled only by the constructor's brace-list parsing; returned without copying.
        /// </summary>
        public IDictionary<string, string> UserDefinedAttributes()
        {
            return userDefinedAttributes;
        }

        /// <summary>
        /// The transient attributes that are included in the ExtLink element.
        /// </summary>
        public IDictionary<string, string> XmlAttributes()
        {
            return xmlAttributes;
        }

        public string CadFileName()
        {
            return cadFileName;
        }

        public void CadFileName(string newCadFileName)
        {
            cadFileName = newCadFileName;
        }

        public String CadArchiveRootPartNumber()
        {
            return cadArchiveRootPartNumber;
        }
        public void CadArchiveRootPartNumber(string newCadArchiveRootPartNumber)
        {
            cadArchiveRootPartNumber = newCadArchiveRootPartNumber;
        }

        public String CadArchiveContentFileName()
        {
            return cadArchiveContentFileName;
        }
        public void CadArchiveContentFileName(string newCadArchiveContentFileName)
        {
            cadArchiveContentFileName = newCadArchiveContentFileName;
        }

        /// <summary>
        /// Kept as the raw string from the request, with no conversion to bool.
        /// </summary>
        public string CadIsBomNode()
        {
            return cadIsBomNode;
        }
        public void CadIsBomNode(string newCadIsBomNode)
        {
            cadIsBomNode = newCadIsBomNode;
        }

        /// <summary>
        /// Whether the PSN node is modified or not.
        /// </summary>
        public bool IsModified()
        {
            return isModified;
        }
        public void IsModified(bool newIsModified)
        {
            isModified = newIsModified;
        }

        /// <summary>
        /// Whether the PSN node is activated or not.
        /// </summary>
        public bool IsActivated()
        {
            return isActivated;
        }
        public void IsActivated(bool newIsActivated)
        {
            isActivated = newIsActivated;
        }

        /// <summary>
        /// Builds the XML snippet that serializes the relevant parts of this object graph.
        /// </summary>
        /// <returns>e.g a root element named 'psnNode' filled with element children..</returns>
        public XmlElement BuildXmlNode()
        {
            // Element is inherited, and the new element is created in its owner document so that
            // it belongs to the same XmlDocument as the request node.
            XmlDocument xmlDoc = Element.OwnerDocument;

            // Only eight values go into the properties child: part number, revision, definition,
            // description reference, component name, file name, archive root part number and
            // archive content file name. The flags, the user-defined values and the context values
            // are not written. Current field values are used, so setter changes made after
            // construction appear here.
            XmlElement psnNodeElem = xmlDoc.CreateElement("psnNode");
            {
                XmlElement extLinkElem = xmlDoc.CreateElement(Context.GetPropertiesTag());
                psnNodeElem.AppendChild(extLinkElem);

                AppendNamedElement(Context.GetPartNumberPwbAttribute(), cadPartNumber, ref extLinkElem);
                AppendNamedElement(Context.GetRevisionAttr(), cadRevision, ref extLinkElem);
                AppendNamedElement(Context.GetDefinitionAttr(), cadDefinition, ref extLinkElem);
                AppendNamedElement(Context.GetDescriptionReferenceAttr(), cadDescriptionReference, ref extLinkElem);
                AppendNamedElement(Context.GetNomenclatureAttr(), cadComponentName, ref extLinkElem);
                AppendNamedElement(Context.GetFileNamePwbAttr(), CadFileName(), ref extLinkElem);
                AppendNamedElement(Context.GetArchiveRootPartNumberAttr(), CadArchiveRootPartNumber(), ref extLinkElem);
                AppendNamedElement(Context.GetArchiveContentFileNameAttr(), CadArchiveContentFileName(), ref extLinkElem);
            }
            return psnNodeElem;
        }


        /// <summary>
        /// Both strings have the format '{field1}{field2}{field3}'.
        /// If both have the same number of fields, the fields of the first one are added as keys
        /// and the fields of the second one as values to the user defined attributes.
        ///
        /// Note:
        /// The parameters may be 'null'.
        /// </summary>
        /// <param name="rootElementName"></param>
        /// <param name="hashStringElemContents"></param>
        /// <param name="parameterStringElemContents"></param>
        private void AddXmlNodeValuesFromUserDefFieldChildElements(string rootElementName, string hashStringElemContents, string parameterStringElemContents)
        {
            // Any null argument leaves userDefinedAttributes unchanged.
            if (rootElementName == null)
            {
                return;
            }

            if (hashStringElemContents == null)
            {
                return;
            }

            if (parameterStringElemContents == null)
            {
                return;
            }

            // For example '{A}{B}{C}' becomes 'A}{B}{C' after the two trims, then 'A\0B\0C' after
            // the replace, and splits into A, B and C. Each trim removes every leading or trailing
            // brace, not just one.
            hashStringElemContents = hashStringElemContents.TrimStart('{');
            hashStringElemContents = hashStringElemContents.TrimEnd('}');
            hashStringElemContents = hashStringElemContents.Replace("}{", "\0");
            parameterStringElemContents = parameterStringElemContents.TrimStart('{');
            parameterStringElemContents = parameterStringElemContents.TrimEnd('}');
            parameterStringElemContents = parameterStringElemContents.Replace("}{", "\0");

            // An empty string splits into one empty field, so an empty name list paired with an
            // empty value list adds one entry with an empty key and an empty value.
            string[] pdmAttrNames = hashStringElemContents.Split('\0');
            string[] pdmAttrValues = parameterStringElemContents.Split('\0');
            // Mismatched counts, for example names {A}{B} with values {1}, are logged, and nothing
            // is added.
            if (pdmAttrNames.Length != pdmAttrValues.Length)
            {
                TempWriter.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> array lengths not equal: '" + pdmAttrNames.Length.ToString() + "'/'" + pdmAttrValues.Length.ToString() + "'!", true /*always Write*/);
                return;
            }

            for (int i = 0; i < pdmAttrNames.Length; i++)
            {
                string pdmAttrName = pdmAttrNames[i];
                string pdmAttrValue = pdmAttrValues[i];
                // On a repeated name the first value wins, and each later one is logged and
                // skipped.
                if (userDefinedAttributes.ContainsKey(pdmAttrName))
                {
                    TempWriter.WriteLine("PsnNodeForSync.GetUserDefinedAttributesFromXml -> attribute '" + pdmAttrName + "' already exists, ignoring it.", true /*always Write*/);
                    continue;
                }

                userDefinedAttributes.Add(pdmAttrName, pdmAttrValue);
            }


        }
    }
}
