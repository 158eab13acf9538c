/*
 * Wraps the function element of an XML response. Text elements are appended to that element
 * through its owner document, and GetResponseFunctionXmlString returns the markup of that whole
 * document. Time trace entries are formatted into a separate text buffer. The constructor rejects
 * a null element and prepares opening and closing response wrappers in string builders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace PwbServerAddin.Base
{
    internal class XmlResponseStringInfo
    {
        private XmlElement _ResponseFunctionXmlElement;
        private String _FunctionName = "";
        private StringBuilder _Start = new StringBuilder();
        private StringBuilder _Middle = new StringBuilder();
        private StringBuilder _TimeTraceInfo = new StringBuilder();
        private StringBuilder _End = new StringBuilder();

        public XmlResponseStringInfo(String FunctionName, System.Xml.XmlElement ResponseFunctionXmlElement)
        {
            this._FunctionName = FunctionName;
            this._ResponseFunctionXmlElement = ResponseFunctionXmlElement;
            if (this._ResponseFunctionXmlElement == null)
            {
                throw new Exception("XmlResponseStringInfo.XmlResponseStringInfo -> _ResponseFunctionXmlElement == null !");
            }
            // Builds the opening wrapper with FunctionName inserted as given.
            this._Start.Append("<response><function name=\"");
            this._Start.Append(this._FunctionName);
            this._Start.Append("\">");
            this._End.Append("</function></response>");
        }

        public String GetResponseFunctionXmlString()
        {
            // Returns the whole owner document's markup, not only the function element.
            XmlDocument doc = this._ResponseFunctionXmlElement.OwnerDocument;
            return doc.InnerXml;
        }

        public XmlElement AddTextXmlElementToResponse(string TagName, string TextValue)
        {
            XmlDocument doc = this._ResponseFunctionXmlElement.OwnerDocument;
            // The new element is appended after any existing children and returned, so callers can
            // add further content to it.
            XmlElement neu = doc.CreateElement(TagName);
            this._ResponseFunctionXmlElement.AppendChild(neu);
            XmlText textNode1 = doc.CreateTextNode(TextValue);
            neu.AppendChild(textNode1);
            return neu;
        }

        public void AddTimeTraceInformation(List<PwbServerAddin.Base.PdmSessionInfo.TimeTraceEntry> TTList)
        {
            // A null or empty list adds nothing; each call with entries appends another timeTrace
            // block.
            if (TTList != null && TTList.Count > 0)
            {
                this._TimeTraceInfo.Append("<timeTrace containsLists=\"tt\" >");
                foreach (PdmSessionInfo.TimeTraceEntry tt in TTList)
                {
                    int stackLevel;
                    String msTime;
                    String sText;
                    String msTimeStart;
                    String msTimeEnd;
                    String value = "";
                    // Each entry becomes a tt element with its stack level as an attribute and
                    // text shaped as 'value' -> text-"ms" / start-"start" at end.
                    tt.GetData(out stackLevel, out value, out msTime, out sText, out msTimeStart, out msTimeEnd);
                    StringBuilder SBTTLogString = new StringBuilder("'");
                    SBTTLogString.Append(value + "' -> ");
                    SBTTLogString.Append(sText + "-\"" + msTime + "\" / ");
                    SBTTLogString.Append(msTimeStart + "-\"start\" at ");
                    SBTTLogString.Append(msTimeEnd);
                    this._TimeTraceInfo.Append("<tt stack=\"");
                    this._TimeTraceInfo.Append(stackLevel.ToString());
                    this._TimeTraceInfo.Append("\">");
                    this._TimeTraceInfo.Append(SBTTLogString.ToString());
                    this._TimeTraceInfo.Append("</tt>");
                }
                this._TimeTraceInfo.Append("</timeTrace>");
            }
        }

        public System.Xml.XmlElement ResponseFunctionXmlElement
        {
            get { return _ResponseFunctionXmlElement; }
        }
    }
}
