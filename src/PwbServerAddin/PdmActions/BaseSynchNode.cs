/*
 * Holds the Innovator connection, the session info, the log and the response function element
 * shared by synch-node subclasses, and gives them helpers to append name/value elements to that
 * response and to write log lines. The response document is taken from the element's owner
 * document at construction, so the element must already belong to a document.
 */
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
  abstract class BaseSynchNode
  {
    protected Innovator _Innovator;
    protected PdmSessionInfo _PdmSessionInfoObj;
    protected XmlElement _ResponseFunctionXmlElement;
    protected XmlDocument _ResponseXmlDocument;
    protected TempFileWriter _Log;

    protected BaseSynchNode(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref TempFileWriter Log)
    {
      _Innovator = InnovatorObj;
      _PdmSessionInfoObj = PdmSessionInfoObj;
      _ResponseFunctionXmlElement = ResponseFunctionXmlElement;
      _ResponseXmlDocument = _ResponseFunctionXmlElement.OwnerDocument;
      _Log = Log;
    }
    /// <summary>
    /// Appends an "a" element, with its name attribute set to Name and its text set to Value, as a
    /// child of XmlElemToAddTo. The element is created in the response document, so the target must
    /// belong to that same document.
    /// </summary>
    protected void AddPdmAttribute(string Name, string Value, ref XmlElement XmlElemToAddTo)
    {
      var document = _ResponseFunctionXmlElement.OwnerDocument;
      var xmlAttr = document.CreateElement("a");
      xmlAttr.SetAttribute("name", Name);
      var xmlVal = document.CreateTextNode(Value);
      xmlAttr.AppendChild(xmlVal);
      _ = XmlElemToAddTo.AppendChild(xmlAttr);
    }
    protected PdmSessionInfo GetSessionInfo()
    {
      return _PdmSessionInfoObj;
    }
    protected void WriteLine(string Info)
    {
      // Nothing is logged when no log writer was supplied.
      _Log?.WriteLine(Info, true);
    }
  }
}
