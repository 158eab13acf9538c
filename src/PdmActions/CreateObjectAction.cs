/*
 * Creates a new item from a CreateObject request and returns it in the response. It reads the
 * class and external owner from the request's "o/a" elements and the item data from "o/d". It maps
 * the class to its main class and adds a classification, environment defaults and, when an
 * autoname rule applies, a generated number. For design-table classes it also collects context
 * values from "o/cadProperties". The attributes then pass through PreProcessConfiguredDialog, the
 * item is created locked, an optional post-processing method runs, and the new object is appended
 * to the response with an information message naming it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class CreateObjectAction : PdmAction
    {
        public CreateObjectAction(global::Aras.IOM.Innovator innovator, XmlElement request, PdmSessionInfo sessionInfo, ref TempFileWriter writer) : base(innovator, request, sessionInfo, ref writer)
        {
        }
        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("CreateObject.PerformAction", true);
            // Read before the attributes are processed, but only used after dialog preprocessing,
            // where a non-empty value is added as from_template.
            string tmpl = XmlQuery.GetElementValue(this.RequestElement, "fromTemplate");
            XmlNodeList attributeNodes = this.RequestElement.SelectNodes("o/a");
            string className = "";
            // Only the "Class" and "external_owner" attributes are acted on. If "Class" appears
            // more than once the last one wins; if it is absent, className stays empty and is
            // mapped as an empty string.
            foreach (XmlNode attributeNode in attributeNodes)
            {
                string attributeName = attributeNode.Attributes["name"].Value;
                switch (attributeName)
                {
                    case "Class":
                        className = attributeNode.InnerText;
                        break;
                    case "external_owner":
                        // Stored on the session so that GetExternalOwnerAttrValue returns this
                        // value when CreateLockedItem is called further down.
                        this.GetSessionInfo2().SetExternalOwnerAttrValue(attributeNode.InnerText);
                        break;
                }
            }
            string altClass = this.ClassNameMapper.GetMainClass(className);
            XmlNode dataNode = this.RequestElement.SelectSingleNode("o/d");
            IDictionary<string, string> attributes = XmlQuery.ReadAttributes(dataNode, null, this.LogWriter, false);
            // When mapping changes the name, the requested class name is kept as the
            // classification. When mapping returns the name unchanged, no classification is added.
            if (altClass != className)
            {
                attributes.Add("classification", className);
            }
            if (altClass == this.GetSessionInfo2().GetFileTypeAttrValue())
            {
                // Environment defaults are added only for the file type class. Names and values
                // are paired by index, so defaultValues must hold at least as many entries as
                // defaultNames.
                this.SessionInfo.GetEnvironmentAttributes(out bool hasDefaults, out string[] defaultNames, out string[] defaultValues);
                if (hasDefaults)
                {
                    for (int index = 0; index < defaultNames.Length; index++)
                    {
                        attributes.Add(defaultNames[index], defaultValues[index]);
                    }
                }
            }
            // Computed outside the autoname block because the context properties further down also
            // depend on it.
            bool isCadContext = this.SessionInfo.IsDesignTableType(altClass);
            string autonameMethod = this.SessionInfo.GetAutonameRule();
            if (!this.ArasHelper.IsNullOrEmpty(autonameMethod))
            {
                bool hasPartAutoname = this.SessionInfo.IsPartType(altClass);
                bool hasDocAutoname = this.SessionInfo.IsCadType(altClass);
                // Autonaming needs both a configured rule and a class that is a part, a CAD type
                // or a design-table type. Otherwise no number is generated here.
                if (hasPartAutoname || hasDocAutoname || isCadContext)
                {

                    IDictionary<string, string> partAttributes = null;
                    IDictionary<string, string> docAttributes = null;
                    IDictionary<string, string> contextAttributes = new Dictionary<string, string>();
                    // A class that is both a CAD and a part type uses only the doc attributes. A
                    // design-table class sets both to the same dictionary.
                    if (hasDocAutoname)
                    {
                        docAttributes = attributes;
                    }
                    else if (hasPartAutoname)
                    {
                        partAttributes = attributes;
                    }
                    if (isCadContext)
                    {
                        docAttributes = attributes;
                        partAttributes = attributes;
                        XmlNode cadPropertiesNode = this.RequestElement.SelectSingleNode("o/cadProperties");
                        // Only ctx_item_number, ctx_id and ctx_type are taken, renamed to
                        // item_number, id and type; all other CAD properties are ignored.
                        foreach (KeyValuePair<string, string> cadProperty in XmlQuery.ReadAttributes(cadPropertiesNode, null, this.LogWriter, false))
                        {
                            if (cadProperty.Key.Equals("ctx_item_number"))
                            {
                                contextAttributes.Add("item_number", cadProperty.Value);
                            }
                            else if (cadProperty.Key.Equals("ctx_id"))
                            {
                                contextAttributes.Add("id", cadProperty.Value);
                            }
                            else if (cadProperty.Key.Equals("ctx_type"))
                            {
                                contextAttributes.Add("type", cadProperty.Value);
                            }
                        }
                    }

                    IDictionary<string, string> autonameResults = new Dictionary<string, string>();
                    TextPair autoname = this.ClassNameMapper.GetAutonameValue(this.Innovator, this.SessionInfo, this.LogWriter, autonameMethod, className, null, null, docAttributes, partAttributes, this.ArasHelper, ref autonameResults, null, contextAttributes);
                    // The generated name is stored under the CAD file number attribute for a CAD
                    // document, else under the part number attribute; an empty result counts as a
                    // missing autoname method and aborts the creation.
                    if (!this.ArasHelper.IsNullOrEmpty(autoname.PrimaryText))
                    {
                        // The indexer overwrites any number already sent in the request data. A
                        // design-table class that is neither a CAD nor a part type takes the else
                        // branch.
                        attributes[hasDocAutoname ? this.SessionInfo.GetFilePartNumberAttr() : this.SessionInfo.GetCadPartNumberAttr()] = autoname.PrimaryText;
                    }
                    else
                    {
                        throw new PwbArasCommon.PwbException("CreateObject.PerformAction -> " + autonameMethod + " does not exist!", "");
                    }
                }
            }
            IDictionary<string, string> contextProperties = null;
            // Rebuilt here from the same node, separately from the autoname context, so it exists
            // whether or not autonaming ran. For other classes it stays null.
            if (isCadContext)
            {
                contextProperties = new Dictionary<string, string>();
                XmlNode contextNode = this.RequestElement.SelectSingleNode("o/cadProperties");
                foreach (KeyValuePair<string, string> contextProperty in XmlQuery.ReadAttributes(contextNode, null, this.LogWriter, false))
                {
                    if (contextProperty.Key.Equals("ctx_item_number"))
                    {
                        contextProperties.Add("item_number", contextProperty.Value);
                    }
                    else if (contextProperty.Key.Equals("ctx_id"))
                    {
                        contextProperties.Add("id", contextProperty.Value);
                    }
                    else if (contextProperty.Key.Equals("ctx_type"))
                    {
                        contextProperties.Add("type", contextProperty.Value);
                    }
                }
            }
            PdmNodeUtil nodeUtil = new PdmNodeUtil();
            // Creation uses the preprocessed dictionary, not attributes. from_template is added
            // after preprocessing, so preprocessing never sees that key.
            IDictionary<string, string> itemAttributes = nodeUtil.PreProcessConfiguredDialog(this.GetSessionInfo2(), this.Innovator, this.LogWriter, altClass, attributes, PdmNodeUtil.DialogType.Create, contextProperties);
            if (!this.ArasHelper.IsNullOrEmpty(tmpl))
            {
                itemAttributes.Add("from_template", tmpl);
            }
            bool checkValueLength = this.SessionInfo.IsCheckAttributeValueLength();
            // The AML used for creation comes back through amlString and is logged whether or not
            // creation failed. The value-length check flag comes from the session.
            global::Aras.IOM.Item newItem = this.ArasHelper.CreateLockedItem(this.Innovator, this.SessionInfo.GetFileTypeAttrValue(), this.SessionInfo.GetPdmPartClass(), this.SessionInfo.GetDocAuthoringTool(), this.SessionInfo.GetExternalOwnerAttrName(), this.SessionInfo.GetExternalOwnerAttrValue(), altClass, itemAttributes, out string amlString, checkValueLength, this.SessionInfo.GetItemLoader());
            this.LogWriter.WriteLine("CreateObject.PerformAction -> AmlString:", true);
            this.LogWriter.WriteLine(amlString, true);
            // On error the item error is reported and the action returns with no post-processing
            // and no node in the response.
            if (newItem.isError())
            {
                this.ReportItemError(newItem);
                return this.ResponseFunction;
            }
            PdmObject2 newObject = new PdmObject2(this.Innovator, this.GetSessionInfo2(), ref newItem, ref this.LogWriter);
            string postProcMethod = this.SessionInfo.GetPostProcNewItem();
            if (!this.ArasHelper.IsNullOrEmpty(postProcMethod))
            {
                // GetAttribute returns an empty string for an absent attribute, so a missing flag
                // falls back to false through ReadBoolFlag's default.
                string createdFromId = this.RequestElement.GetAttribute("createdFromId");
                this.LogWriter.WriteLine("CreateObject.PerformAction -> CreatedFromId:'" + createdFromId + "'", true);
                string includePartStr = this.RequestElement.GetAttribute("includePart");
                this.LogWriter.WriteLine("CreateObject.PerformAction -> IncludePartStr:'" + includePartStr + "'", true);
                bool includePart = this.ArasHelper.ReadBoolFlag(includePartStr, false);
                string includeDrawingStr = this.RequestElement.GetAttribute("includeDrawing");
                this.LogWriter.WriteLine("CreateObject.PerformAction -> IncludeDrawingStr:'" + includeDrawingStr + "'", true);
                bool includeDrawing = this.ArasHelper.ReadBoolFlag(includeDrawingStr, false);
                string orig3DGeoIds = this.RequestElement.GetAttribute("orig3DGeoIds");
                this.LogWriter.WriteLine("CreateObject.PerformAction -> Orig3DGeoIds:'" + orig3DGeoIds + "'", true);
                global::Aras.IOM.Item relatedDoc;
                nodeUtil.CallCustomPostProcNewItemMethod(this.SessionInfo, this.Innovator, this.LogWriter, newObject, createdFromId, includePart, includeDrawing, orig3DGeoIds, "", "", out relatedDoc);
                // Whatever item the post-processing method hands back in relatedDoc is passed,
                // with the method name, to ProcessMethodResultItem.
                this.ProcessMethodResultItem(postProcMethod, relatedDoc);
            }
            this.ResponseBuilder.AppendNode(newObject, ref this.ResponseElement);
            string nameAttribute = "";
            // Picks the property shown in the message. The first true test wins, and "name" is
            // used when neither Supersedes nor RefreshLockedByOther holds.
            if (newObject.Supersedes())
            {
                nameAttribute = this.SessionInfo.GetCadPartNumberAttr();
            }
            else if (newObject.RefreshLockedByOther())
            {
                nameAttribute = this.SessionInfo.GetFilePartNumberAttr();
            }
            else
            {
                nameAttribute = "name";
            }
            this.ShowInformation("Created '" + ((PdmNodeBase)newObject).GetPdmClass() + "' with name '" + newObject.GetItemProperty(nameAttribute) + "'");
            return this.ResponseFunction;
        }
    }
}
