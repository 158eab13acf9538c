using System.Xml;
using System.Xml.XPath;

using Aras.IOM;

using PwbArasCommon;

namespace CadSync
{
  /// <summary>
  /// A class for supplementing data in the XML response document
  /// for a BOM sync operation.
  /// </summary>
  internal class RelationToDeleteWriter
  {
    /// <summary>
    /// Appends a relationToDelete element, holding the value either as text or as key attribute.
    /// </summary>
    public void AppendRelationToDelete(string everyElement, ref System.Xml.XmlElement outputCommonElement, bool asTextElement = true)
    {
      System.Xml.XmlDocument outputDoc = outputCommonElement.OwnerDocument;
      // The new element is attached to the caller's element before its content is set, so the text
      // node or key attribute lands on a node already in the response document.
      System.Xml.XmlElement outputRelElem = outputDoc.CreateElement("relationToDelete");

      outputCommonElement.AppendChild(outputRelElem);

      // With the default the value becomes the element's text; otherwise it is written as a "key"
      // attribute and the element stays empty.
      if (asTextElement)
      {

        System.Xml.XmlText outputRelText = outputDoc.CreateTextNode(everyElement);

        outputRelElem.AppendChild(outputRelText);
      }
      else
      {
        outputRelElem.SetAttribute("key", everyElement);
      }
    }
  }
}
