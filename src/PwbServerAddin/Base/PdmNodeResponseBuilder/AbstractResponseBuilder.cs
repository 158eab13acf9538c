/*
 * Turns a PdmNode into response XML elements for the Pwb client, and each subclass chooses the
 * element layout. GetResponse is the only public entry point. It first has the node build its
 * attribute dictionary from the additional PwbInfo entries and the latest-generation flag, then
 * calls the subclass's BuildResponse. The protected helpers write PDM attributes either as text
 * into a StringBuilder or as child elements of an XmlElement created from the shared _XmlDoc. For
 * each attribute they pick a multi-line list, an embedded-object list or a plain value. Attributes
 * go into <a> elements, and PwbInfo entries go into <v> elements under one <a name="PwbInfo">
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;

namespace PwbServerAddin.Base.PdmNodeResponseBuilder
{
    /// <summary>
    /// Subclasses implement BuildResponse. Every field is set by the constructor except _Log, which
    /// only SetLog assigns.
    /// </summary>
    abstract class AbstractResponseBuilder
    {
        /// <summary>
        /// Passed on to each PdmObject and XmlResponseFactory created for embedded objects in
        /// AddObjectListPdmAttribute.
        /// </summary>
        protected Innovator _InnovatorObj;
        protected PdmNode _PdmNode;
        /// <summary>
        /// Handed to the node's BuildAttributeDictionary in PrepareResponseXml and not read
        /// anywhere else in this class.
        /// </summary>
        protected IDictionary<string, string> _AdditionalPwbInfoAttr;
        protected bool _GetLatestGeneration = false;
        protected PdmSessionInfo _PdmSessionInfo;
        /// <summary>
        /// Owner document of every element and text node this class creates, so the returned
        /// elements can be appended within this document without ImportNode.
        /// </summary>
        protected XmlDocument _XmlDoc;
        protected ArasUtil _ArasUtilObj;
        protected XmlUtil _XmlUtilObj = new XmlUtil();
        protected PdmNodeUtil _PdmNodeUtilObj = new PdmNodeUtil();
        /// <summary>
        /// Stays null until SetLog is called; WriteLine checks for null and then skips logging.
        /// </summary>
        protected TempFileWriter _Log;


        protected AbstractResponseBuilder(Innovator InnovatorObj, PdmNode PdmNode, IDictionary<string, string> AdditionalPwbInfoAttr, bool GetLatestGeneration, PdmSessionInfo PdmSessionInfo, XmlDocument XmlDoc)
        {
            _InnovatorObj = InnovatorObj;
            _PdmNode = PdmNode;
            _AdditionalPwbInfoAttr = AdditionalPwbInfoAttr;
            _GetLatestGeneration = GetLatestGeneration;
            _PdmSessionInfo = PdmSessionInfo;
            _XmlDoc = XmlDoc;
            _ArasUtilObj = new ArasUtil(_PdmSessionInfo, _Log);
        }

        /// <summary>
        /// Throws a PwbException when no node was given, so BuildResponse can rely on _PdmNode
        /// being set.
        /// </summary>
        private void PrepareResponseXml()
        {
            if (_PdmNode == null)
            {
                throw new PwbException("AbstractResponseBuilder.PrepareResponseXml -> PdmNode property not initialized!", "");
            }
            _PdmNode.BuildAttributeDictionary(_AdditionalPwbInfoAttr, _GetLatestGeneration);
        }

        /// <summary>
        /// Runs PrepareResponseXml before BuildResponse, so BuildAttributeDictionary is called
        /// again on every call to GetResponse.
        /// </summary>
        public IList<XmlElement> GetResponse()
        {
            PrepareResponseXml();
            return BuildResponse();
        }

        /// <summary>
        /// Must be called before GetResponse for the builder's own WriteLine messages to be
        /// recorded.
        /// </summary>
        public void SetLog(TempFileWriter Log)
        {
            _Log = Log;
        }

        /// <summary>
        /// In the subclasses here, each call returns elements created in _XmlDoc that are not yet
        /// attached to any parent.
        /// </summary>
        protected abstract IList<XmlElement> BuildResponse();


        /// <summary>
        /// String overload for StringBuilder output. The value is appended as given, so any XML
        /// escaping is up to the caller, whereas the PdmAttrValue overload escapes its value.
        /// </summary>
        protected void AddPdmAttribute(string Name, string Value, ref StringBuilder StringBuilderObj)
        {
            if (IsMultiLineAttribute(Name))
            {
                AddMultilinePdmAttribute(Name, Value, ref StringBuilderObj);
            }
            else
            {
                AddSimplePdmAttribute(Name, Value, ref StringBuilderObj);
            }
        }

        /// <summary>
        /// Element overload for plain strings; a value that is not multi-line goes through
        /// XmlUtil.AddStringAttr.
        /// </summary>
        protected void AddPdmAttribute(string name, string value, ref XmlElement xmlElem)
        {
            if (IsMultiLineAttribute(name))
            {
                AddMultilinePdmAttribute(name, value, ref xmlElem);
            }
            else
            {
                _XmlUtilObj.AddStringAttr(name, value, ref xmlElem);
            }
        }


        /// <summary>
        /// Escapes the value before the multi-line split, so each &lt;v&gt; row already holds
        /// escaped text. Plain values are escaped inside AddSimplePdmAttribute instead.
        /// </summary>
        protected void AddPdmAttribute(string Name, PdmAttrValue Value, ref StringBuilder StringBuilderObj)
        {
            if(IsMultiLineAttribute(Name))
            {
                AddMultilinePdmAttribute(Name, System.Security.SecurityElement.Escape(Value.GetValue()), ref StringBuilderObj);
            }
            else
            {
                AddSimplePdmAttribute(Name, Value, ref StringBuilderObj);
            }
        }

        /// <summary>
        /// Chooses in this order: a multi-line list, then an object list when the value carries
        /// embedded Items, then plain text. A multi-line attribute that has embedded objects is
        /// therefore written as text rows only.
        /// </summary>
        protected void AddPdmAttribute(string Name, PdmAttrValue Value, ref XmlElement XmlElement)
        {
            if(IsMultiLineAttribute(Name))
            {
                AddMultilinePdmAttribute(Name, Value.GetValue(), ref XmlElement);
            }
            else if(Value.EmbeddedObjs.Count > 0)
            {
                AddObjectListPdmAttribute(Name, Value, ref XmlElement);
            }
            else
            {
                AddSimplePdmAttribute(Name, Value, ref XmlElement);
            }

        }

        /// <summary>
        /// Logs rather than throws when session info is missing, and returns null in that case.
        /// </summary>
        protected PdmSessionInfo GetPdmSessionInfoObj()
        {
            if (_PdmSessionInfo == null)
            {
                WriteLine("AbstractResponseBuilder.GetPdmSessionInfoObj -> _PdmSessionInfo == null !");
            }

            return _PdmSessionInfo;
        }

        /// <summary>
        /// Returns false when session info is null, so every attribute is then treated as
        /// single-valued.
        /// </summary>
        bool IsMultiLineAttribute(string  AttrName)
        {
            bool retVal = false;

            PdmSessionInfo pdmSessSettingsObj = GetPdmSessionInfoObj();
            if (pdmSessSettingsObj != null)
            {
                retVal = pdmSessSettingsObj.IsMultiLineAttribute(AttrName);
            }

            return retVal;
        }

        #region private helper methods

        /// <summary>
        /// Writes &lt;a name="Name"&gt;Value&lt;/a&gt; with neither the name nor the value escaped.
        /// </summary>
        private void AddSimplePdmAttribute(string Name, string Value, ref StringBuilder StringBuilderObj)
        {
            StringBuilderObj.Append("<a name=\"");
            StringBuilderObj.Append(Name);
            StringBuilderObj.Append("\">");
            StringBuilderObj.Append(Value);
            StringBuilderObj.Append("</a>");
        }

        /// <summary>
        /// The opening tag comes from AppendMainAttributeTag, which may add class and obid; only
        /// the value text is escaped.
        /// </summary>
        private void AddSimplePdmAttribute(string Name, PdmAttrValue Value, ref StringBuilder StringBuilderObj)
        {
            AppendMainAttributeTag(Name, Value, ref StringBuilderObj);
            StringBuilderObj.Append(System.Security.SecurityElement.Escape(Value.GetValue()));
            StringBuilderObj.Append("</a>");
        }

        /// <summary>
        /// The DOM escapes the text node when the document is serialized, so no Escape call is
        /// needed here.
        /// </summary>
        private void AddSimplePdmAttribute(String Name, PdmAttrValue Value, ref XmlElement XmlElement)
        {
            XmlElement newXmlElem = AppendMainAttributeTag(Name, Value, XmlElement);

            // create text node
            XmlNode valNode = null;
            valNode = _XmlDoc.CreateTextNode(Value.GetValue());

            newXmlElem.AppendChild(valNode);
        }

        /// <summary>
        /// Splits on Environment.NewLine without dropping empty parts. For example, "x" + NewLine +
        /// "y" gives &lt;v&gt;x&lt;/v&gt;&lt;v&gt;y&lt;/v&gt;, a trailing newline adds an empty
        /// &lt;v&gt;&lt;/v&gt;, and a null or empty value leaves the &lt;a&gt; with no rows.
        /// </summary>
        private void AddMultilinePdmAttribute(string Name, string Value, ref StringBuilder StringBuilderObj)
        {
            StringBuilderObj.Append("<a name=\"");
            StringBuilderObj.Append(Name);
            StringBuilderObj.Append("\" type=\"GenericSimpleList\">");
            if (!string.IsNullOrEmpty(Value))
            {
                foreach (string row in Value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    StringBuilderObj.Append("<v>");
                    StringBuilderObj.Append(row);
                    StringBuilderObj.Append("</v>");
                }
            }
            StringBuilderObj.Append("</a>");
        }

        private void AddMultilinePdmAttribute(string name, string value, ref XmlElement xmlElem)
        {
            // Same layout as the StringBuilder version, but built as DOM nodes, so each row's text
            // is escaped on output.
            XmlElement pdmAttrElem = _XmlDoc.CreateElement("a");
            xmlElem.AppendChild(pdmAttrElem);
            pdmAttrElem.SetAttribute("name", name);
            pdmAttrElem.SetAttribute("type", "GenericSimpleList");

            if (!string.IsNullOrEmpty(value))
            {
                foreach (string valRow in value.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
                {
                    XmlElement valRowElem = _XmlDoc.CreateElement("v");
                    pdmAttrElem.AppendChild(valRowElem);
                    XmlText textNode = _XmlDoc.CreateTextNode(valRow);
                    valRowElem.AppendChild(textNode);
                }
            }
        }

        /// <summary>
        /// Each embedded Item is wrapped in a PdmObject and written by an XmlResponseFactory into
        /// the GenericObjectList element, which nests a full object response for each entry.
        /// </summary>
        private void AddObjectListPdmAttribute(String Name, PdmAttrValue Value, ref XmlElement XmlElement)
        {
            XmlElement newXmlElem = AppendMainAttributeTag(Name, Value, XmlElement);
            newXmlElem.SetAttribute("type", "GenericObjectList");
            foreach (Item EmbeddedObjIterator in Value.EmbeddedObjs)
            {
                // Copied to a local because a foreach iteration variable cannot be passed by ref.
                Item EmbeddedObj = EmbeddedObjIterator;
                PdmObject EmbPdmObject = new PdmObject(_InnovatorObj, _PdmSessionInfo, ref EmbeddedObj, ref _Log);
                _ArasUtilObj.CheckForNull(EmbPdmObject, "PdmNode.PdmAttrsAmlToDict -> EmbPdmObject == null !");
                XmlResponseFactory xmlFac = new XmlResponseFactory(_InnovatorObj, _PdmSessionInfo, _Log, _XmlDoc);

                xmlFac.GetXmlElement(EmbPdmObject, ref newXmlElem);
            }
        }

        /// <summary>
        /// obid is written only when class is non-empty. It holds the embedded ID normally, "-" for
        /// the related_id attribute, and "---" when there is no ID. For example, class "Part" with
        /// a null ID gives class="Part" obid="---".
        /// </summary>
        private void AppendMainAttributeTag(string Name, PdmAttrValue Value, ref StringBuilder StringBuilderObj)
        {
            string embPdmClass, embPdmTitel;
            string EmbeddedObjID;
            Value.GetValues(out embPdmTitel, out embPdmClass, out EmbeddedObjID);
            StringBuilderObj.Append("<a name=\"");
            StringBuilderObj.Append(Name);
            StringBuilderObj.Append("\" ");
            if ((embPdmClass != null) && (!embPdmClass.Equals("")))
            {
                StringBuilderObj.Append(" class=\"");
                StringBuilderObj.Append(embPdmClass);
                StringBuilderObj.Append("\" ");

                StringBuilderObj.Append(" obid=\"");
                if (EmbeddedObjID != null)
                {
                    //don't output the id if it is the dummy pdm part
                    if (!Name.Equals("related_id"))
                    {
                        StringBuilderObj.Append(EmbeddedObjID);
                    }
                    else
                    {  // set obid to "-"
                        StringBuilderObj.Append("-");
                    }
                }
                else
                {  // set obid to "---"
                    StringBuilderObj.Append("---");
                }
                StringBuilderObj.Append("\" ");
            }
            StringBuilderObj.Append(">");
        }

        /// <summary>
        /// Creates the &lt;a&gt; and attaches it to XmlElement before filling it. obid follows the
        /// same rules as the StringBuilder version, and class File also gets a checksum attribute
        /// when the value has a non-empty one.
        /// </summary>
        private XmlElement AppendMainAttributeTag(String Name, PdmAttrValue Value, XmlElement XmlElement)
        {
            XmlElement newXmlElem = _XmlDoc.CreateElement("a");
            XmlElement.AppendChild(newXmlElem);
            string embPdmTitel, embPdmClass, EmbeddedObjID;
            Value.GetValues(out embPdmTitel, out embPdmClass, out EmbeddedObjID);

            newXmlElem.SetAttribute("name", Name);
            if ((embPdmClass != null) && (!embPdmClass.Equals("")))
            {
                newXmlElem.SetAttribute("class", embPdmClass);
                if (EmbeddedObjID != null)
                {
                    //don't output the id if it is the dummy pdm part
                    if (!Name.Equals("related_id"))
                    {
                        newXmlElem.SetAttribute("obid", EmbeddedObjID);
                    }
                    else
                    { // set obid to "-"
                        newXmlElem.SetAttribute("obid", "-");
                    }
                }
                else
                { // set obid to "---"
                    newXmlElem.SetAttribute("obid", "---");
                }

                if (embPdmClass.Equals("File"))
                {
                    // set the checksum if specified
                    string checksum = Value.GetChecksum();
                    if (!string.IsNullOrEmpty(checksum))
                    { 
                        newXmlElem.SetAttribute("checksum", checksum);
                    }
                }
            }

            return newXmlElem;
        }
        /// <summary>
        /// The direction attribute is left out only when UpdateDirection equals string.Empty. For
        /// example, ("N", "V", "in") gives &lt;v name="N" direction="in"&gt;V&lt;/v&gt;. Name and
        /// Value are not escaped.
        /// </summary>
        protected void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection, ref StringBuilder StringBuilderObj)
        {
            StringBuilderObj.Append("<v name=\"");
            StringBuilderObj.Append(Name);
            if (UpdateDirection != string.Empty)
            {
                StringBuilderObj.Append("\" direction=\"");
                StringBuilderObj.Append(UpdateDirection);
            }
            StringBuilderObj.Append("\">");
            StringBuilderObj.Append(Value);
            StringBuilderObj.Append("</v>");
        }


        protected void AddPwbInfoAttribute(string Name, string Value, string UpdateDirection, ref XmlElement PwbInfoXmlElement)
        {
            // Delegates to PdmNodeUtil, which writes into PwbInfoXmlElement using _XmlDoc.
            _PdmNodeUtilObj.AddPwbInfoAttribute(Name, Value, UpdateDirection, ref PwbInfoXmlElement, ref _XmlDoc);
        }

        /// <summary>
        /// The container is already appended as a child of XmlElement; it is returned so callers
        /// can add PwbInfo entries to it.
        /// </summary>
        protected XmlElement CreatePwbInfoElement(ref XmlElement XmlElement)
        {
            XmlElement PwbInfo = _XmlDoc.CreateElement("a");
            XmlElement.AppendChild(PwbInfo);
            PwbInfo.SetAttribute("name", "PwbInfo");
            PwbInfo.SetAttribute("type", "GenericNameValueList");
            return PwbInfo;
        }

        #endregion  //private helper methods

        /// <summary>
        /// Returns an empty list when the node is not a PdmRelation.
        /// </summary>
        protected IList<string> GetRelationInstanceNames()
        {
            IList<string> retVal = new List<string>();
            PdmRelation Relation = _PdmNode as PdmRelation;
            if (Relation != null)
            {
                retVal = Relation.GetLocalInstancenames();
            }

            return retVal;
        }

        /// <summary>
        /// Does nothing when no log has been set.
        /// </summary>
        protected void WriteLine(string Line)
        {
            if (_Log != null)
            {
                _Log.WriteLine(Line, true);
            }
        }
    }
}
