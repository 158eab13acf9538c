/*
 * Reads and writes values in an XML layout where an 'a' element carries one named attribute,
 * repeated 'v' children hold list entries and an element typed GenericObject groups several
 * attributes. Lookups take a path of element names and resolve it step by step in
 * GetChildXmlElementsRecursive, either through direct children only or through descendants at any
 * depth, keeping those at the last step that pass an optional attribute filter. The string,
 * single-name and First overloads only parse, wrap the name into a one-element path, or take the
 * first hit or null. The Add methods build the same layout the readers parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using PwbArasCommon;


namespace PwbArasCommon {


  /// <summary>
  /// Holds no state; every method works only on its arguments.
  /// </summary>
  class XmlUtil {
    /// <summary>
    /// Returns null for a null node, the node's whole inner text when it has no direct 'v'
    /// children, and otherwise the 'v' texts joined by Environment.NewLine, so
    /// &lt;a&gt;&lt;v&gt;x&lt;/v&gt;&lt;v&gt;y&lt;/v&gt;&lt;/a&gt; gives x, a newline, then y.
    /// </summary>
    public String GetNodeValue(XmlNode node) {
      string Val = null;
      if (node == null) {
        return Val;
      }
      XmlNodeList valuelist = node.SelectNodes("v");
      if (valuelist == null || valuelist.Count == 0) {
        Val = getNodeInnerValue(node);
      }
      else {
        StringBuilder sb = new StringBuilder();
        // addNewLine puts a separator before every entry but the first.
        bool addNewLine = false;
        foreach (XmlNode vnode in valuelist) {
          if (addNewLine) {
            sb.Append(Environment.NewLine);
          }
          sb.Append(getNodeInnerValue(vnode));
          addNewLine = true;
        }
        Val = sb.ToString();
      }

      return Val;
    }

    /// <summary>
    /// Unlike GetNodeValue, a node without 'v' children gives an empty list rather than its inner
    /// text, and a null node also gives an empty list.
    /// </summary>
    public List<string> GetNodeValueList(XmlNode NodeObj) {
      List<string> ValList = new List<string>();
      
      if (NodeObj == null) {
        return ValList;
      }

      XmlNodeList Valuelist = NodeObj.SelectNodes("v");
      if (Valuelist == null) {
        return ValList;
      }
        
      foreach (XmlNode Vnode in Valuelist) {
          ValList.Add(getNodeInnerValue(Vnode));
      }

      return ValList;
    }

    /// <summary>
    /// Hook used for every value read; InnerText joins all text found below the node.
    /// </summary>
    protected string getNodeInnerValue(XmlNode node) {
      return node.InnerText;
    }

    //start get value with node-path functions
    public string GetFirstXmlNodeValue(string XmlString, string NodeName) {
      String[] NodeList = { NodeName };
      return GetFirstXmlNodeValue(XmlString, NodeList);
    }
    /// <summary>
    /// Returns null, not an empty string, when no element matches the path.
    /// </summary>
    public string GetFirstXmlNodeValue(string XmlString, IList<string> NodeNames) {
      IList<string> ValueList = GetXmlNodeValues(XmlString, NodeNames);
      if (ValueList.Count == 0) {
        return null;
      }
      else {
        return ValueList[0];
      }
    }

    public IList<string> GetXmlNodeValues(string XmlString, string NodeName) {
      String[] NodeList = { NodeName };
      return GetXmlNodeValues(XmlString, NodeList);
    }
    public IList<string> GetXmlNodeValues(string XmlString, IList<string> NodeNames) {
      XmlElement XmlElem = StringToXmlElem(XmlString);
      return GetXmlNodeValues(XmlElem, NodeNames);
    }

    /// <summary>
    /// Setting InnerXml parses the whole string, so malformed XML throws here, before any lookup
    /// runs.
    /// </summary>
    public XmlElement StringToXmlElem(string XmlString) {
      XmlDocument Doc = new XmlDocument();
      Doc.InnerXml = XmlString;
      return Doc.DocumentElement;
    }


    public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, String NodeName) {
      String[] NodeList = { NodeName };
      return GetFirstXmlNodeValue(ParentXmlElement, NodeList);
    }

    /// <summary>
    /// The attribute filter is applied only to elements at the last step of the path.
    /// </summary>
    public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, IList<string> NodeNames, string AttrName, string ExpectedAttrValue) {
      List<string> ValueList = GetXmlNodeValues(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
      if (ValueList.Count == 0) {
        return null;
      }
      else {
        return ValueList[0];
      }
    }

    public string GetFirstXmlNodeValue(XmlElement ParentXmlElement, IList<string> NodeNames) {
      IList<string> ValueList = GetXmlNodeValues(ParentXmlElement, NodeNames);
      if (ValueList.Count == 0) {
        return null;
      }
      else {
        return ValueList[0];
      }
    }

    public IList<string> GetXmlNodeValues(XmlElement ParentXmlElement, string NodeName) {
      String[] NodeList = { NodeName };
      return GetXmlNodeValues(ParentXmlElement, NodeList);

    }

    /// <summary>
    /// Collects the InnerText of each matched element in match order.
    /// </summary>
    public List<string> GetXmlNodeValues(XmlElement ParentXmlElement, IList<string> NodeNames, string AttrName, string ExpectedAttrValue) {
      IList<XmlElement> ChildList = GetChildXmlElements(ParentXmlElement, NodeNames, AttrName, ExpectedAttrValue);
      List<string> ValueList = new List<string>(ChildList.Count);
      foreach (XmlElement Child in ChildList) {
        ValueList.Add(Child.InnerText);

      }
      return ValueList;
    }

    /// <summary>
    /// Gets the value of the node using the nodenames like an xpath 
    /// </summary>
    /// <param name="ParentXmlElement">Valid using sub-sets</param>
    /// <param name="NodeNames"> "Txt/Img/Rel/x" -> dialog-attributes with "all relation attributes" (x)</param>
    public IList<string> GetXmlNodeValues(XmlElement ParentXmlElement, IList<string> NodeNames) {
      
      IList<XmlElement> ChildList = GetChildXmlElements(ParentXmlElement, NodeNames);
      List<string> ValueList = new List<string>(ChildList.Count);
      foreach (XmlElement Child in ChildList) {
        ValueList.Add(Child.InnerText);

      }
      return ValueList;
    }

    //Start Function Get Child Element Functions
    public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, String NodeName) {
      String[] NodeList = { NodeName };
      return GetFirstChildXmlElement(ParentXmlElement, NodeList);
    }

    public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, String NodeName, string AttrName, string ExpectedAttrValue) {
      String[] NodeList = { NodeName };
      return GetFirstChildXmlElement(ParentXmlElement, NodeList, AttrName, ExpectedAttrValue);
    }

    public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue) {
      IList<XmlElement> ElemList = GetChildXmlElements(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
      if (ElemList.Count == 0) {
        return null;
      }
      else {
        return ElemList[0];
      }
    }

    public XmlElement GetFirstChildXmlElement(XmlElement ParentXmlElement, IList<string> NodeNamePath) {
      IList<XmlElement> ElemList = GetChildXmlElements(ParentXmlElement, NodeNamePath);
      if (ElemList.Count == 0) {
        return null;
      }
      else {
        return ElemList[0];
      }
    }


    public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, String NodeName) {
      String[] NodeList = { NodeName };
      return GetChildXmlElements(ParentXmlElement, NodeList);
    }
    /// <summary>
    /// Empty attribute name and value turn the attribute filter off.
    /// </summary>
    public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, IList<string> NodeNamePath) {
      return GetChildXmlElements(ParentXmlElement, NodeNamePath, "", "");
    }

    public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, String NodeName, string AttrName, string ExpectedAttrValue) {
      String[] NodeList = { NodeName };
      return GetChildXmlElements(ParentXmlElement, NodeList, AttrName, ExpectedAttrValue);
    }
    public IList<XmlElement> GetChildXmlElements(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue) {
      // -- take only direct childnodes
      bool OnlyDirectChildNodes = true;
      // Direct-child mode means each path step must be an immediate child of the element matched
      // at the previous step, so Txt/x from the root finds only root/Txt/x.
      return GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue, OnlyDirectChildNodes, 0);
    }
    /// <summary>
    /// Some branches do not have v tags - in this cases "GetChildXmlElements" does not work 
    /// </summary>
    public XmlElement GetFirstChildXmlElementRecursive(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName = "", string ExpectedAttrValue = "") {

      IList<XmlElement> ElemList = GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue);
      if (ElemList.Count == 0) {
        return null;
      }
      else {
        return ElemList[0];
      }
    }
    /// <summary>
    /// Some branches do not have v tags - in this cases "GetChildXmlElements" does not work 
    /// </summary>
    public IList<XmlElement> GetChildXmlElementsRecursive(XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName = "", string ExpectedAttrValue = "") {

      bool OnlyDirectChildNodes = false;
      // Any-depth mode lets each step match descendants at any level below the previous match, so
      // Txt/x also finds root/a/Txt/b/x.
      return GetChildXmlElementsRecursive(ParentXmlElement, NodeNamePath, AttrName, ExpectedAttrValue, OnlyDirectChildNodes, 0);
    }


    /// <summary>
    /// for recursive functions
    /// </summary>
    private IList<XmlElement> GetChildXmlElementsRecursive (XmlElement ParentXmlElement, IList<string> NodeNamePath, string AttrName, string ExpectedAttrValue, bool OnlyDirectChildNodes, int position) {

      // An empty path is rejected with ApplicationException before position is used as an index.
      if (NodeNamePath.Count < 1) {
        throw new System.ApplicationException("PwbSoapClient::GetXmlNodeValues -> AttributeList.Count == NodeNames.Count < 1 !");
      }

      // -- At this level get the specified replacementfields 
      String NodeName = NodeNamePath[position];
      // GetElementsByTagName returns matching descendants at every depth in document order, so
      // direct-child mode has to filter on ParentNode below.
      XmlNodeList ChildList = ParentXmlElement.GetElementsByTagName(NodeName);
      
      List<XmlElement> ElementList = new List<XmlElement>(ChildList.Count);

      foreach (XmlElement SubElem in ChildList) {                    

        if (!OnlyDirectChildNodes || SubElem.ParentNode == ParentXmlElement ){
          // position + 1 reaching the path length marks the last step; earlier steps recurse into
          // each match with the next position, so position never runs past the path.
          if (position + 1 >= NodeNamePath.Count) {

            // -- at the end of the path we take the XmlElements matching the attribute filter
            if (CommonUtil.IsNullOrEmpty(AttrName) || CommonUtil.IsNullOrEmpty(ExpectedAttrValue)) {
              ElementList.Add(SubElem);
            }
            else {
              string attrValue = SubElem.GetAttribute(AttrName);
              if (attrValue != null && attrValue == ExpectedAttrValue) {
                ElementList.Add(SubElem);
              }
            }
          }
          else {
            IList<XmlElement> ElementBaseList = GetChildXmlElementsRecursive(SubElem, NodeNamePath, AttrName, ExpectedAttrValue, OnlyDirectChildNodes, position + 1);
            ElementList.AddRange(ElementBaseList);
          }
        }
      }

      return ElementList;
    }

    //End Function Get Child Element Functions

    public string GetNodeValueByXPath(XmlNode node, string xpath) {
        // SelectSingleNode gives the first match or null, and a null flows through GetNodeValue as
        // a null result.
        XmlNode selNode = node.SelectSingleNode(xpath);
        return GetNodeValue(selNode);
    }

    /// <summary>
    /// extended function to get data-type of the attribute
    /// </summary>
    public IDictionary<string, string> GetAttributeNodeContent(XmlNode Node, IDictionary<string, string> DataTypeDict = null, TempFileWriter DebugWriter = null, bool specialHandlingForId = false) {
      // Maps the name of each direct 'a' child to its value as read by GetNodeValue, so list
      // attributes arrive as newline-joined text. Every 'a' element needs a name attribute, or
      // reading Value throws NullReferenceException. When a name repeats, the first value wins and
      // later ones are only logged.
      Dictionary<string, string> AttrDict = new Dictionary<string, string>();

      if (DataTypeDict != null) {
        // The caller's DataTypeDict is emptied first, so afterwards it describes only this node.
        DataTypeDict.Clear();
      }

       if (Node != null) {
        XmlNodeList a_Nodelist = Node.SelectNodes("a");

        if (a_Nodelist != null) {
          foreach (XmlNode Node_iter in a_Nodelist) {
            string AttrName = Node_iter.Attributes["name"].Value;
            string AttrValue = GetNodeValue(Node_iter);

            if (!AttrDict.ContainsKey(AttrName)) {
              // Only the value changes; the key stays 'id', and an empty or missing obid keeps the
              // value read from the node.
              if (specialHandlingForId && AttrName == "id") {
                // -- if action was 'add' the 'id' attribute is empty, so we take 'obid' - will be replaced in in pdm-session after relation add:
                //    we need this, because otherwise the PwbSoapClient(service) will not buffer the content and we do not see the new items in the Pdm
                XmlAttribute obidAttr = Node_iter.Attributes["obid"];
                if (obidAttr != null && !string.IsNullOrEmpty(obidAttr.Value)) {
                  AttrValue = obidAttr.Value;
                }
              }
              AttrDict.Add(AttrName, AttrValue);

              if (DataTypeDict != null && !DataTypeDict.ContainsKey(AttrName)) {
                // Data types default to String when no type attribute exists, map
                // GenericSimpleList to StringList and GenericBoolean to Boolean, and pass any
                // other type name through unchanged.
                string DataType = "String";
                XmlAttribute AttrType = Node_iter.Attributes["type"];

                if (AttrType != null) {
                  string CurType = AttrType.Value;
                  if (CurType.Equals("GenericSimpleList")) {
                    DataType = "StringList";
                  }
                  else if (CurType.Equals("GenericBoolean")) {
                    DataType = "Boolean";
                  }
                  else {
                    DataType = CurType;
                  }
                }
                DataTypeDict.Add(AttrName, DataType);
              }

            }
            else {
              if (DebugWriter != null) {
                DebugWriter.WriteLine("XmlUtils.GetDialogNodeValues -> ignored duplicate attribute '{0}' with value '{1}'", AttrName, AttrValue);
              }
            }
          }

        }
      }
      return AttrDict;
    }



    //start xpath functions
    public IList<string> GetXmlNodeValuesXPath(string XmlString, string XPathString) {

      // Reads the string into a read-only XPathDocument and returns the string value of each
      // selected node, which for an element is all of its text and for an attribute its value.
      XPathDocument Doc = new XPathDocument(new StringReader(XmlString));
      XPathNavigator Nav = Doc.CreateNavigator();
      XPathExpression Exp = Nav.Compile(XPathString);
      XPathNodeIterator Res = Nav.Select(Exp);

      List<string> List = new List<string>(Res.Count);
      while (Res.MoveNext()) {
        XPathNavigator ResNav = Res.Current.Clone();
        List.Add(ResNav.Value);
      }
      return List;
    }
    //end xpath functions

    // adding parameter to XmlElement
    public void AddStringAttr(string name, string value, ref XmlElement xmlElem) {
	  // The element is created in xmlElem's own document, so it can be appended without importing;
	  // the value becomes a text node, which the DOM escapes when serialized.
	  XmlElement aElem = xmlElem.OwnerDocument.CreateElement("a");
      aElem.SetAttribute("name", name);
      aElem.AppendChild(xmlElem.OwnerDocument.CreateTextNode(value));
      xmlElem.AppendChild(aElem);
    }

    /// <summary>
    /// Writes one 'v' child per entry and types the element GenericSimpleList, which
    /// GetAttributeNodeContent reports as StringList and GetNodeValueList reads back entry by
    /// entry; an empty list gives an 'a' with no 'v', read back by GetNodeValue as an empty string.
    /// </summary>
    public void AddStringListAttr(string name, List<String> value, ref XmlElement xmlElem) {
      XmlElement aElem = xmlElem.OwnerDocument.CreateElement("a");
      aElem.SetAttribute("name", name);
      aElem.SetAttribute("type", "GenericSimpleList");
      foreach (string val in value) {
        XmlElement vElem = xmlElem.OwnerDocument.CreateElement("v");
        vElem.AppendChild(xmlElem.OwnerDocument.CreateTextNode(val));
        aElem.AppendChild(vElem);

      }
      xmlElem.AppendChild(aElem);
    }

    /// <summary>
    /// Wraps each pair as an 'a' child of a new element typed GenericObject, named 'o' unless tag
    /// says otherwise; the name attribute is left out when name is null or empty.
    /// </summary>
    public void AddNvSetAttr(string name, IDictionary<string, string>value, ref XmlElement xmlElem, string tag ="o") {
      XmlElement oElem = xmlElem.OwnerDocument.CreateElement(tag);
      if (!string.IsNullOrEmpty(name)) {
        oElem.SetAttribute("name", name);
      }
      oElem.SetAttribute("type", "GenericObject");
      foreach (KeyValuePair<string, string> iter in value) {
        AddStringAttr(iter.Key, iter.Value, ref oElem);

      }
      xmlElem.AppendChild(oElem);
    }


    /// <summary>
    /// Appends to XmlString rather than replacing it, building the text by hand: values and list
    /// entries go through SecurityElement.Escape, while XmlTag and the keys are inserted as given
    /// and must already be valid there. For tag Data, Title='A&amp;B' and Tags=[x] the appended
    /// text is &lt;Data&gt;&lt;o type="GenericObject" &gt;&lt;a name="Title"
    /// &gt;A&amp;amp;B&lt;/a&gt;&lt;a name="Tags" type="GenericSimpleList"
    /// &gt;&lt;v&gt;x&lt;/v&gt;&lt;/a&gt;&lt;/o&gt;&lt;/Data&gt;.
    /// </summary>
    public void AddAttrValObjToXml(string XmlTag, IDictionary<string, string> StringAttrValues, IDictionary<string, List<string>> StringListAttrValues, ref string XmlString) {
        StringBuilder XmlStringBuilder = new StringBuilder("");
        //the used tags
        String OpenXmlTag = "<" + XmlTag + ">";
        String CloseXmlTag = "</" + XmlTag + ">";
        String GenericObjectTag = "<o type=\"GenericObject\" >";
        String CloseGenericObjectTag = "</o>";

        String XmlTagName = "<a name=\"";
        String CloseTagAttrName = "\" ";
        String GenericSimpleListAttr = "type=\"GenericSimpleList\" ";
        String AfterTagAttrNameQoute = " >";
        String CloseTagAttr = "</a>";

        String OpenVTag = "<v>";
        String CloseVTag = "</v>";

        //append the prefix tags
        XmlStringBuilder.Append(OpenXmlTag);
        XmlStringBuilder.Append(GenericObjectTag);
        //append the attributes with the string values
        if (StringAttrValues != null) {
          foreach (KeyValuePair<string, string> Elem in StringAttrValues) {
              XmlStringBuilder.Append(XmlTagName);
              XmlStringBuilder.Append(Elem.Key);
              XmlStringBuilder.Append(CloseTagAttrName);
              XmlStringBuilder.Append(AfterTagAttrNameQoute);
              XmlStringBuilder.Append(System.Security.SecurityElement.Escape(Elem.Value));
              XmlStringBuilder.Append(CloseTagAttr);
          }
        }
        // append the attributes with the stringlist values
        if (StringListAttrValues != null) {
          foreach (KeyValuePair<string, List<string>> Elem in StringListAttrValues) {            
              XmlStringBuilder.Append(XmlTagName);
              XmlStringBuilder.Append(Elem.Key);
              XmlStringBuilder.Append(CloseTagAttrName);
              XmlStringBuilder.Append(GenericSimpleListAttr);
              XmlStringBuilder.Append(AfterTagAttrNameQoute);

              foreach (String entry in Elem.Value)
              {
                  XmlStringBuilder.Append(OpenVTag + System.Security.SecurityElement.Escape(entry) + CloseVTag);
              }

              XmlStringBuilder.Append(CloseTagAttr);
          }
        }
        //append the closing tags
        XmlStringBuilder.Append(CloseGenericObjectTag);
        XmlStringBuilder.Append(CloseXmlTag);

        XmlString = XmlString + XmlStringBuilder.ToString();
    }





  }


}
