/*
 * Wraps an XmlElement that receives a function's response values; callers add text child elements
 * to it and read back the owning document's XML. It also prepares start and end markup around the
 * function name and collects timing records into a separate markup buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace CadSync
{
    class ResponseStringInfo
    {
        private string functionName = "";
        private StringBuilder responseStart = new StringBuilder();
        private StringBuilder responseBody = new StringBuilder();
        private StringBuilder timeTraces = new StringBuilder();
        private StringBuilder responseEnd = new StringBuilder();
        private XmlElement responseElement;
        public ResponseStringInfo(string name, XmlElement element)
        {
            functionName = name;
            responseElement = element;
            // The element is required, because every other member reaches the document through it.
            if (responseElement == null)
            {
                throw new Exception("XmlResponseStringInfo.XmlResponseStringInfo -> _ResponseFunctionXmlElement == null !");
            }
            responseStart.Append("<response><function name=\"");
            responseStart.Append(functionName);
            responseStart.Append("\">");
            responseEnd.Append("</function></response>");
        }
        public string GetDocumentXml()
        {
            // Returns the whole owner document, not only the response element.
            return responseElement.OwnerDocument.InnerXml;
        }
        public XmlElement AppendElement(string name, string value)
        {
            XmlDocument document = responseElement.OwnerDocument;
            XmlElement element = document.CreateElement(name);
            responseElement.AppendChild(element);
            // The value goes in as a text node, so characters such as < and & are escaped when the
            // document is written out.
            XmlText text = document.CreateTextNode(value);
            element.AppendChild(text);
            return element;
        }
        public void AppendTimeTraces(List<PdmSessionInfo.TraceRecord> traces)
        {
            // A null or empty list appends nothing, not even the wrapper element.
            if (traces != null && traces.Count > 0)
            {
                timeTraces.Append("<timeTrace containsLists=\"tt\" >");

                foreach (PdmSessionInfo.TraceRecord record in traces)
                {
                    int stackDepth;
                    string functionLabel, eventLabel, duration, totalDuration, timestamp;
                    record.GetValues(out stackDepth, out functionLabel, out eventLabel, out duration, out totalDuration, out timestamp);
                    // Example: function "Load", duration "12", event "end", total "30" and stack
                    // depth 2 give <tt stack="2">'Load' -> 12-"end" / 30-"start" at followed by
                    // the timestamp and the closing tag.
                    StringBuilder line = new StringBuilder("'");
                    line.Append(functionLabel + "' -> ");
                    line.Append(duration + "-\"" + eventLabel + "\" / ");
                    line.Append(totalDuration + "-\"start\" at ");
                    line.Append(timestamp);
                    timeTraces.Append("<tt stack=\"");
                    timeTraces.Append(stackDepth.ToString());
                    timeTraces.Append("\">");
                    timeTraces.Append(line.ToString());
                    timeTraces.Append("</tt>");
                }
                timeTraces.Append("</timeTrace>");
            }
        }
        public XmlElement ResponseElement()
        {
            return responseElement;
        }
    }
}
