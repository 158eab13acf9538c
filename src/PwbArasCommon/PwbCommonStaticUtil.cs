using Aras.IOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PwbArasCommon
{
#if !(OBSOLETE)
    public class PwbException : ApplicationException
    {
        public PwbException(string message, string internalResponseString = "") : base(message)
        {
            this.internalResponse = internalResponseString;
        }

        public PwbException(string message, Exception innerException): base(message: message, innerException: innerException)
        {
        }

        public PwbException(string formatMessage, params object[] values): base(message: string.Format(format: formatMessage, args: values))
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Message">PwbException message</param>
        /// <param name="ErrorItem">Item with error message</param>
        /// <param name="InternalResponseString">String with raw message</param>
        public PwbException(string Message, Item ErrorItem, string InternalResponseString) : base(Message)
        {
            this.errorItem = ErrorItem;
            this.internalResponse = InternalResponseString;
        }

        public Item ErrorItem
        {
            get { return errorItem; }
        }

        public string InternalResponseString
        {
            get { return internalResponse; }
        }

        private readonly Item errorItem;
        private readonly string internalResponse;
    }

    public class PwbClientSessionException : PwbException
    {
        public PwbClientSessionException(string Message, Item ErrorItem = null, string InternalResponseString = null) 
                                        : base(Message, ErrorItem, InternalResponseString)
        {
        }
    }
#endif

    public class TempFileWriter : IDisposable
    {
        public TempFileWriter(string TempDir, string FileName, 
                              FileMode Mode, bool LazyInitializiation = false) 
            : this(System.IO.Path.Combine(TempDir, FileName), Mode, LazyInitializiation)
        {
        }

        public TempFileWriter(string FilePath, FileMode Mode, bool LazyInitializiation = false)
        {
            this.fileMode = Mode;

            if (!LazyInitializiation)
                this.fileShare = FileShare.None;
            else
                this.fileShare = (FileShare.Write | FileShare.Delete);

            this.writeTimestamp = false;

            if (!PdmActions.CommonUtil.IsEmptyText(FilePath))
                this.SetFile(FilePath: FilePath);
        }

        ~TempFileWriter()
        {
            // Finalizer calls Dispose methode
            Dispose(disposing: false);
        }

        protected void SetFile(string FilePath)
        {
            this.filePath = FilePath;
            if (!string.IsNullOrEmpty(value: this.filePath))
                this.debugIsOn = true;
        }

        public string GetFile()
        {
            return this.filePath;
        }

        public bool DebugIsOn
        {
            get { return this.debugIsOn; }
        }

        public void Flush()
        {
            if (this.streamWriter != null)
                this.streamWriter.Flush();

            if (this.fileStream != null)
                this.fileStream.Flush();
        }

        public void WriteLine(string StringToWrite, bool showTimestamp = true)
        {
            if (showTimestamp)
            {
                var now = DateTime.Now;
                this.WriteInternal(line: (now.ToString(format: "yyyy-MM-dd/HH:mm:ss:fff | ") + StringToWrite));
            }
            else
                this.WriteInternal(line: StringToWrite);
        }

        private void WriteInternal(string line)
        {
            if (!this.debugIsOn)
                return;

            lock (this)
            {
                if (this.streamWriter == null)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(value: this.filePath))
                        {
                            this.debugIsOn = false;
                            return;
                        }
                        this.fileStream = new FileStream(path: this.filePath, mode: this.fileMode, access: FileAccess.Write, share: this.fileShare);
                        this.streamWriter = new StreamWriter(stream: this.fileStream);
                    }
                    catch (Exception)
                    {
                        this.SetFile(FilePath: "");
                        this.debugIsOn = false;
                    }
                }

                if (this.streamWriter != null)
                {
                    if (!this.writeTimestamp)
                        this.streamWriter.WriteLine(value: line);
                    else
                    {
                        DateTime now = DateTime.Now;
                        string format = "yyyy-MM-dd HH:mm:ss | ";
                        this.streamWriter.WriteLine(value: (now.ToString(format) + line));
                    }
                }
            }
        }

        public void WriteLine(string FormatStringToWrite, params object[] arg)
        {
            if (!this.debugIsOn)
                return;

            string StringToWrite = string.Format(format: FormatStringToWrite, args: arg);
            this.WriteLine(StringToWrite: StringToWrite);
        }

        public bool IsStreamValid()
        {
            if (this.streamWriter == null || this.streamWriter.BaseStream == null)
                return false;
            return true;
        }

        // IDisposable implementation.
        public void Dispose()
        {
            // Call helper Dispose method with flag to dispose all managed and unmanaged resources.
            Dispose(disposing: true);

            System.GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    //Cleanup managed objects
                    if (this.streamWriter != null)
                        this.streamWriter.Dispose();
                    if (this.fileStream != null)
                        this.fileStream.Dispose();
                }

                this.disposed = true;
            }
        }

        private string filePath;
        private bool debugIsOn;
        private readonly FileMode fileMode;
        private readonly FileShare fileShare;
        private readonly bool writeTimestamp;
        private FileStream fileStream;
        private StreamWriter streamWriter;
        private bool disposed;
    }
}


namespace PdmActions
{
    internal static class CommonUtil
    {
        public static bool IsEmptyText(string text)
        {
            return string.IsNullOrEmpty(value: text);
        }

#if !(OBSOLETE)
        /// <summary>
        /// Performs partition operation to split objects list to smaller chunks.
        /// </summary>
        /// <typeparam name="T">Type of objects list</typeparam>
        /// <param name="source">Source IEnumerable</param>
        /// <param name="chunkSize">Chunk size</param>
        /// <returns>Chunks of original list</returns>
        public static IEnumerable<IEnumerable<T>> Partition<T>(IEnumerable<T> source, int chunkSize)
        {
            var optionalResult = new List<T>();

            if (source == null)
                throw new ArgumentNullException(paramName: "source");

            if (chunkSize < 1)
                throw new ArgumentException(message: $"CommonUtil.Partition -> Invalid chunk size: {chunkSize}.");

            var enumerator = source.GetEnumerator();
            while (enumerator.MoveNext())
            {
                optionalResult.Add(enumerator.Current);

                if (optionalResult.Count == chunkSize)
                {
                    yield return optionalResult;
                    optionalResult = new List<T>();
                }
            }

            if (optionalResult.Any())
                yield return optionalResult;
        }

        public static void DeleteFiles(Innovator innovator, PwbArasCommon.TempFileWriter logWriter, string fileIds)
        {
            if (!string.IsNullOrEmpty(value: fileIds))
            {
                string idList = BuildQuotedIdList(fileIds: fileIds);
                if (string.IsNullOrEmpty(value: idList))
                    return;

                Item item2 = innovator.newItem(type: "File", action: "delete");
                item2.setAttribute(
                    attrName: "where", 
                    attrValue: "[FILE].ID in (" + idList + ")"
                );
                Item response = item2.apply();
                if (response.isError())
                {
                    logWriter.WriteLine(
                        StringToWrite: (("CommonUtil.DeleteFiles ('" + fileIds) + "') -> '" + response.getErrorString()) + 
                        "' / '" + response.getErrorDetail() + "'", 
                        showTimestamp: true
                    );
                    string str = string.Format(
                        format: "[{0}]", 
                        arg0: fileIds
                    );
                    throw new PwbArasCommon.PwbException(
                        message: "Could not delete file(s). " + response.getErrorString() + str, 
                        internalResponseString: ""
                    );
                }
            }
        }

        private static string BuildQuotedIdList(string fileIds)
        {
            var ids = fileIds.Split(
                separator: new[] { '\'', ',' },
                options: StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).Where(id => id.Length > 0);
            return string.Join(separator: ",", values: ids.Select(id => "'" + id + "'"));
        }

        /// <summary>
        /// Create relation and relate two items.
        /// </summary>
        /// <param name="InAras">Innovator object</param>
        /// <param name="LeftItem">left item in relationship</param>
        /// <param name="RightItem">right item in relationship</param>
        /// <param name="sRelName">
        /// Name of the realtionship type, e.g. "cor_is_created_as_pdm_object"; must not be Null/empty.
        /// </param>
        public static Item UpdateWithRelationship(Innovator InAras, ref Item LeftItem, Item RightItem, string sRelName)
        {
            // Create item to add relationship

            Item item2 = InAras.newItem(type: LeftItem.getType(), action: "update");
            item2.setID(id: LeftItem.getID());

            Item item3 = InAras.newItem(type: sRelName, action: "add");
            item3.setProperty(name: "source_id", value: LeftItem.getID());
            if (RightItem != null)
                item3.setProperty(name: "related_id", value: RightItem.getID());

            item2.setAttribute(attrName: "version", attrValue: "0");
            item2.addRelationship(relationship: item3);

            Item returned = item2.apply();
            CheckItem(returnedItem: returned);

            // update item on success
            LeftItem = returned;


            // We do not return 'item3' but its 'resultant' item, which has a source item that also contains the 'updated' info 
            // (such as the unique id of 'item3', which is used when relationships should be deleted later)

            Item optionalResult = item3.apply(method: "get");

            CheckItem(returnedItem: optionalResult);

            return optionalResult;
        }

        /// <summary>
        /// Delete a relationship and update the 'left' item id changed
        /// </summary>
        /// <param name="InAras">Innovator object</param>
        /// <param name="LeftItem">left item in relationship; may be updated if relationship deletion fails</param>
        /// <param name="sRelId">id of relationship to delete</param>
        /// <param name="sRelType">name of relationship type of relationship to delete</param>
        /// <param name="iMajorVersion">
        /// major version of left item; is used to determine if new major version of left item is generated [with new id]
        /// </param>
        /// <param name="UpdateSourceItem">Whether source item should be updated</param>
        /// <returns>return either newly updated left item or unchanged one</returns>
        public static Item DeleteRelation(Innovator InAras, ref Item LeftItem, string sRelId, string sRelType, int iMajorVersion, bool UpdateSourceItem, out string sAml, out string sLogMessage)
        {
            sLogMessage = "CommonUtil.DeleteRelation -> left item:'" + LeftItem.getID() + "' / " +
                  "relation:'" + sRelId + "' (" + sRelType + "), UpdateSourceItem:" + UpdateSourceItem.ToString();

            string sEscRelId = System.Security.SecurityElement.Escape(str: sRelId);
            string sEscRelType = System.Security.SecurityElement.Escape(str: sRelType);

            if (UpdateSourceItem)
            {
                var aml = string.Format(
                    format: "<AML>" +
                            "<Item id='{0}' type='{1}' action='update' " +
                            ((iMajorVersion == 0) ? "" : "version='0'") +
                            " >" +
                            "<Relationships><Item id='{2}' type='{3}' action='delete' />" +
                            "</Relationships></Item></AML>",
                    (object)System.Security.SecurityElement.Escape(str: LeftItem.getID()),
                    (object)System.Security.SecurityElement.Escape(str: LeftItem.getType()),
                    (object)sEscRelId,
                    (object)sEscRelType);

                sAml = aml;
                Item temp = InAras.applyAML(AML: aml);

                CheckItem(temp);

                // If item with new version was returned: update variable
                LeftItem = temp;
            }
            else
            {
                var aml = string.Format(
                    format: "<AML><Item id='{0}' type='{1}' action='delete' /></AML>",
                    arg0: sEscRelId,
                    arg1: sEscRelType);

                sAml = aml;
                CheckItem(returnedItem: InAras.applyAML(AML: aml));
            }

            return LeftItem;
        }

        public static void CheckItem(Item returnedItem)
        {
            CheckItem(
                returnedItem: returnedItem, 
                extraErrMsg: null,
                serverFaultString: null
            );
        }

        public static void CheckItem(Item returnedItem, string extraErrMsg, string serverFaultString)
        {
            if (returnedItem == null)
                throw new PwbArasCommon.PwbException(
                    message: (extraErrMsg != null) ? ("Item does not exist (" + extraErrMsg + ")") : "Item does not exist", 
                    internalResponseString: ""
                );
            if (returnedItem.isError())
            {
                string message = returnedItem.getErrorString();
                throw new PwbArasCommon.PwbException(
                    Message: extraErrMsg != null ? (extraErrMsg + " (" + message + ")") : message, 
                    ErrorItem: returnedItem, 
                    InternalResponseString: serverFaultString
                );
            }
        }
#endif
    }
}

namespace PdmActions
{
    internal class XmlUtils
    {
        public string GetNodeValue(System.Xml.XmlNode xNode)
        {
            string nodeValue = null;
            if (xNode == null)
                return nodeValue;

            var xmlNodeList = xNode.SelectNodes(xpath: "v");
            if (xmlNodeList == null || xmlNodeList.Count == 0)
                nodeValue = this.GetNodeText(xNode: xNode);
            else
            {
                System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                bool flag = false;

                foreach (System.Xml.XmlNode childNode in xmlNodeList)
                {
                    if (flag)
                        stringBuilder.Append(value: System.Environment.NewLine);
                    stringBuilder.Append(value: this.GetNodeText(xNode: childNode));
                    flag = true;
                }
                nodeValue = stringBuilder.ToString();
            }
            return nodeValue;
        }

        public System.Collections.Generic.List<string> GetNodeValues(System.Xml.XmlNode xNode)
        {
            var strList = new System.Collections.Generic.List<string>();
            if (xNode == null)
                return strList;

            var xmlNodeList = xNode.SelectNodes(xpath: "v");
            if (xmlNodeList == null)
                return strList;

            foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
                strList.Add(item: this.GetNodeText(xNode: xmlNode));
            return strList;
        }

        protected string GetNodeText(System.Xml.XmlNode xNode)
        {
            return xNode.InnerText;
        }

        public string GetValue(string substring, string NodeName)
        {
            var nodeNames = new string[1] { NodeName };
            return this.GetValue(substring: substring, NodeNames: (IList<string>)nodeNames);
        }

        public string GetValue(
          string substring
          , IList<string> NodeNames)
        {
            var strList = this.GetValues(substring: substring, NodeNames: NodeNames);
            return strList.Count == 0 ? null : strList[index: 0];
        }

        public IList<string> GetValues(string substring, string NodeName)
        {
            var nodeNames = new string[1] { NodeName };
            return this.GetValues(substring: substring, NodeNames: (IList<string>)nodeNames);
        }

        public IList<string> GetValues(string substring, IList<string> NodeNames)
        {
            var xmlElement = this.ParseXml(NewXmlContentStr: substring);
            return this.GetElementValues(node: xmlElement, AttributeNames: NodeNames);
        }

        public System.Xml.XmlElement ParseXml(string NewXmlContentStr)
        {
            var xmlDocument = new System.Xml.XmlDocument { InnerXml = NewXmlContentStr };
            return xmlDocument.DocumentElement;
        }

        public string GetElementValue(System.Xml.XmlElement node, string AttributeName)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.GetElementValue(node: node, AttributeNames: (IList<string>)attributeNames);
        }

        public string GetElementValue(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var strList = this.GetElementValues(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
            return strList.Count == 0 ? null : strList[index: 0];
        }

        public string GetElementValue(
          System.Xml.XmlElement node
          , IList<string> AttributeNames)
        {
            var IEAttrValues = this.GetElementValues(node: node, AttributeNames: AttributeNames);
            return IEAttrValues.Count == 0 ? null : IEAttrValues[index: 0];
        }

        public IList<string> GetElementValues(System.Xml.XmlElement node, string AttributeName)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.GetElementValues(node: node, AttributeNames: (IList<string>)attributeNames);
        }

        public System.Collections.Generic.List<string> GetElementValues(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var xmlElementList = this.FindChildElements(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
            var strList = new System.Collections.Generic.List<string>(capacity: xmlElementList.Count);

            foreach (System.Xml.XmlElement xmlElement in (IEnumerable<System.Xml.XmlElement>)xmlElementList)
                strList.Add(item: xmlElement.InnerText);
            return strList;
        }

        public IList<string> GetElementValues(
          System.Xml.XmlElement node, IList<string> AttributeNames)
        {
            var xmlElementList = this.FindChildElements(node: node, AttributeNames: AttributeNames);
            var strList = new System.Collections.Generic.List<string>(capacity: xmlElementList.Count);

            foreach (System.Xml.XmlElement xmlElement in (IEnumerable<System.Xml.XmlElement>)xmlElementList)
                strList.Add(item: xmlElement.InnerText);
            return strList;
        }

        public System.Xml.XmlElement FindFirstChild(System.Xml.XmlElement node, string AttributeName)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.FindFirstChild(node: node, AttributeNames: (IList<string>)attributeNames);
        }

        public System.Xml.XmlElement FindFirstChild(
          System.Xml.XmlElement node
          , string AttributeName
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.FindFirstChild(node: node, AttributeNames: (IList<string>)attributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
        }

        public System.Xml.XmlElement FindFirstChild(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var xmlElementList = this.FindChildElements(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
            return xmlElementList.Count == 0 ? null : xmlElementList[index: 0];
        }

        public System.Xml.XmlElement FindFirstChild(
          System.Xml.XmlElement node, IList<string> AttributeNames)
        {
            var xmlElementList = this.FindChildElements(node: node, AttributeNames: AttributeNames);
            return xmlElementList.Count == 0 ? null : xmlElementList[index: 0];
        }

        public IList<System.Xml.XmlElement> FindChildElements(System.Xml.XmlElement node, string AttributeName)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.FindChildElements(node: node, AttributeNames: (IList<string>)attributeNames);
        }

        public IList<System.Xml.XmlElement> FindChildElements(System.Xml.XmlElement node, IList<string> AttributeNames)
        {
            return this.FindChildElements(node: node, AttributeNames: AttributeNames, NodeAttribute: "", NodeAttributeValue: "");
        }

        public IList<System.Xml.XmlElement> FindChildElements(
          System.Xml.XmlElement node
          , string AttributeName
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var attributeNames = new string[1] { AttributeName };
            return this.FindChildElements(node: node, AttributeNames: (IList<string>)attributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
        }

        public IList<System.Xml.XmlElement> FindChildElements(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute
          , string NodeAttributeValue)
        {
            var bNodesFull = true;
            return this.CollectElements(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue, NodesFull: bNodesFull, AttributeCounter: 0);
        }

        public System.Xml.XmlElement FindFirstDescendant(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute = ""
          , string NodeAttributeValue = "")
        {
            var xmlElementList = this.FindDescendantElements(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue);
            return xmlElementList.Count == 0 ? null : xmlElementList[index: 0];
        }

        public IList<System.Xml.XmlElement> FindDescendantElements(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute = ""
          , string NodeAttributeValue = "")
        {
            var bNodesFull = false;
            return this.CollectElements(node: node, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue, NodesFull: bNodesFull, AttributeCounter: 0);
        }

        private IList<System.Xml.XmlElement> CollectElements(
          System.Xml.XmlElement node
          , IList<string> AttributeNames
          , string NodeAttribute
          , string NodeAttributeValue
          , bool NodesFull
          , int AttributeCounter)
        {
            if (AttributeNames.Count < 1)
                throw new System.ApplicationException(message: "PwbSoapClient::GetXmlNodeValues -> AttributeList.Count == NodeNames.Count < 1 !");

            var nodeName = AttributeNames[index: AttributeCounter];
            var elementsByTagName = node.GetElementsByTagName(name: nodeName);
            var xmlElementList = new System.Collections.Generic.List<System.Xml.XmlElement>(capacity: elementsByTagName.Count);
            foreach (System.Xml.XmlElement childNode in elementsByTagName)
            {
                if (!NodesFull || object.ReferenceEquals((object)childNode.ParentNode, (object)node))
                {
                    if (AttributeCounter + 1 >= AttributeNames.Count)
                    {
                        if (CommonUtil.IsEmptyText(text: NodeAttribute) || CommonUtil.IsEmptyText(text: NodeAttributeValue))
                            xmlElementList.Add(item: childNode);
                        else
                        {
                            var attribute = childNode.GetAttribute(name: NodeAttribute);
                            if (attribute != null && attribute == NodeAttributeValue)
                                xmlElementList.Add(item: childNode);
                        }
                    }
                    else
                    {
                        var xmlElementList2 = this.CollectElements(node: childNode, AttributeNames: AttributeNames, NodeAttribute: NodeAttribute, NodeAttributeValue: NodeAttributeValue, NodesFull: NodesFull, AttributeCounter: AttributeCounter + 1);
                        xmlElementList.AddRange((IEnumerable<System.Xml.XmlElement>)xmlElementList2);
                    }
                }
            }
            return xmlElementList;
        }

        public string GetSingleNodeValue(System.Xml.XmlNode xNode, string Xpath)
        {
            var node = xNode.SelectSingleNode(xpath: Xpath);
            return this.GetNodeValue(xNode: node);
        }

        public IDictionary<string, string> ReadAttributes(System.Xml.XmlNode xNode, IDictionary<string, string> Rich_AttrDictionary = null, PwbArasCommon.TempFileWriter TempLogWriter = null, bool bReplace_ID_by_OBID = false)
        {
            var dictionary1 = new System.Collections.Generic.Dictionary<string, string>();
            if (Rich_AttrDictionary != null)
                Rich_AttrDictionary.Clear();
            if (xNode != null)
            {
                var xmlNodeList = xNode.SelectNodes(xpath: "a");
                if (xmlNodeList != null)
                {
                    foreach (System.Xml.XmlNode xmlNode in xmlNodeList)
                    {
                        var name = xmlNode.Attributes[name: "name"].Value;
                        var str1 = this.GetNodeValue(xNode: xmlNode);
                        if (!dictionary1.ContainsKey(key: name))
                        {
                            if (bReplace_ID_by_OBID)
                            {
                                if (name == "id")
                                {
                                    var attribute = xmlNode.Attributes[name: "obid"];
                                    if (attribute != null && !string.IsNullOrEmpty(value: attribute.Value))
                                        str1 = attribute.Value;
                                }
                            }
                            dictionary1.Add(key: name, value: str1);
                            if (Rich_AttrDictionary != null && !Rich_AttrDictionary.ContainsKey(key: name))
                            {
                                var str2 = "String";
                                var attribute = xmlNode.Attributes[name: "type"];
                                if (attribute != null)
                                {
                                    var str3 = attribute.Value;
                                    if (str3.Equals("GenericSimpleList"))
                                        str2 = "StringList";
                                    else if (str3.Equals("GenericBoolean"))
                                        str2 = "Boolean";
                                    else
                                        str2 = str3;
                                }
                                Rich_AttrDictionary.Add(key: name, value: str2);
                            }
                        }
                        else if (TempLogWriter != null)
                            TempLogWriter.WriteLine(FormatStringToWrite: "XmlUtils.GetDialogNodeValues -> ignored duplicate attribute '{0}' with value '{1}'", arg: (object[])new string[2]
                            {
                name,
                str1
                            });
                    }
                }
            }
            return (IDictionary<string, string>)dictionary1;
        }

        public IList<string> SelectTexts(string resultXML, string selectionStr)
        {
            var navigable = new System.Xml.XPath.XPathDocument((TextReader)new System.IO.StringReader(s: resultXML));
            var navigator = navigable.CreateNavigator();
            var path = navigator.Compile(xpath: selectionStr);
            var xpathNodeIterator = navigator.Select(expr: path);
            var strList = new System.Collections.Generic.List<string>(capacity: xpathNodeIterator.Count);

            while (xpathNodeIterator.MoveNext())
            {
                var xpathNavigator = xpathNodeIterator.Current.Clone();
                strList.Add(item: xpathNavigator.Value);
            }
            return strList;
        }

        public void AppendAttribute(string name, string value, ref System.Xml.XmlElement parent)
        {
            var element = parent.OwnerDocument.CreateElement(name: "a");
            element.SetAttribute(name: "name", value: name);
            element.AppendChild(newChild: (System.Xml.XmlNode)parent.OwnerDocument.CreateTextNode(text: value));
            parent.AppendChild(newChild: (System.Xml.XmlNode)element);
        }

        public void AppendListAttribute(
          string name
          , System.Collections.Generic.List<string> values
          , ref System.Xml.XmlElement parent)
        {
            var element1 = parent.OwnerDocument.CreateElement(name: "a");
            element1.SetAttribute(name: "name", value: name);
            element1.SetAttribute(name: "type", value: "GenericSimpleList");

            foreach (var str in values)
            {
                var element2 = parent.OwnerDocument.CreateElement(name: "v");
                element2.AppendChild(newChild: (System.Xml.XmlNode)parent.OwnerDocument.CreateTextNode(text: str));
                element1.AppendChild(newChild: (System.Xml.XmlNode)element2);
            }

            parent.AppendChild(newChild: (System.Xml.XmlNode)element1);
        }

        public void AppendObject(
          string name
          , System.Collections.Generic.IDictionary<string, string> attributes
          , ref System.Xml.XmlElement parent
          , string sTagName = "o")
        {
            var element = parent.OwnerDocument.CreateElement(name: sTagName);
            if (!string.IsNullOrEmpty(value: name))
                element.SetAttribute(name: "name", value: name);
            element.SetAttribute(name: "type", value: "GenericObject");

            foreach (System.Collections.Generic.KeyValuePair<string, string> attribute in (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>)attributes)
                this.AppendAttribute(name: attribute.Key, value: attribute.Value, parent: ref element);

            parent.AppendChild(newChild: (System.Xml.XmlNode)element);
        }

        public void BuildObjectXml(
          string stTagName
          , System.Collections.Generic.IDictionary<string, string> StringAttrDict
          , System.Collections.Generic.IDictionary<string, System.Collections.Generic.List<string>> StringListAttrDict
          , ref string AbstractNewXmlContent)
        {
            var stringBuilder = new System.Text.StringBuilder(value: "");

            var str1 = "<" + stTagName + ">";
            var str2 = "</" + stTagName + ">";
            var str3 = "<o type=\"GenericObject\" >";
            var str4 = "</o>";

            var str5 = "<a name=\"";
            var str6 = "\" ";
            var str7 = "type=\"GenericSimpleList\" ";
            var str8 = " >";
            var str9 = "</a>";
            var str10 = "<v>";
            var str11 = "</v>";

            stringBuilder.Append(value: str1);
            stringBuilder.Append(value: str3);

            if (StringAttrDict != null)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, string> attr in (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>>)StringAttrDict)
                {
                    stringBuilder.Append(value: str5);
                    stringBuilder.Append(value: attr.Key);
                    stringBuilder.Append(value: str6);
                    stringBuilder.Append(value: str8);
                    stringBuilder.Append(value: System.Security.SecurityElement.Escape(str: attr.Value));
                    stringBuilder.Append(value: str9);
                }
            }

            if (StringListAttrDict != null)
            {
                foreach (var keyValuePair in (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>>)StringListAttrDict)
                {
                    stringBuilder.Append(value: str5);
                    stringBuilder.Append(value: keyValuePair.Key);
                    stringBuilder.Append(value: str6);
                    stringBuilder.Append(value: str7);
                    stringBuilder.Append(value: str8);
                    foreach (var str12 in keyValuePair.Value)
                        stringBuilder.Append(value: str10 + System.Security.SecurityElement.Escape(str: str12) + str11);
                    stringBuilder.Append(value: str9);
                }
            }

            stringBuilder.Append(value: str4);
            stringBuilder.Append(value: str2);

            AbstractNewXmlContent = AbstractNewXmlContent + stringBuilder.ToString();
        }
    }
}


namespace PwbServerAddin.Base
{
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }

    public enum MappingDirection
    {
        PdmToCad = 1,
        CadToPdm = 2,
        Empty = 3
    }

    public enum PerformanceExpandMethodLevel
    {
        One = 1,
        Two = 2,
        Three = 3
    }
}

namespace CadSync
{
    enum ModeA
    {
        Invalid = -1,
        None = 0,
        Primary = 1,
        Secondary = 2,
        Tertiary = 3
    }

    enum ModeF2
    {
        First,
        Second,
        Third,
        Fourth,
        Fifth,
        Sixth
    }

    enum ModeF
    {
        First,
        Second,
        Third,
        Fourth,
        Fifth
    }

    enum ModeO
    {
        First,
        Second
    }

    enum ModeI
    {
        First,
        Second,
        Third,
        Fourth,
        Fifth,
        Sixth,
        Seventh,
        Eighth
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum ApiDef
    {
        Invalid = -1,
        CadModel = 0,
        PdmObject = 1,
        ClientSettings = 2,
        CustomClientSettings = 3,
        PdmUpdateSettings = 4,
        CustomPdmUpdateSettings = 5
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum ApiCommSlot
    {
        Invalid = -1,
        Default = 0,
        Settings = 1,
        ModifiedCadModels = 2,
        ActiveCadModel = 3,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum DlgContext
    {
        Invalid = -1,
        Create = 0,
        PdmUpdMainDlg = 1,
        PdmUpdate = 2,
        Duplicate = 3,
        ContextAction = 4,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum ServerApiData
    {
        Invalid = 0,
        DialogData = 1,
        InputItemData = 2,
        InputItemListData = 3,
        ServerApiInput = 4,
        ServerApiOutput = 5,
        MethodOutputData = 6,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum DlgOrdinal
    {
        Invalid = -1,
        Primary = 0,
        Secondary = 1,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum InputItem
    {
        Invalid = -1,
        CorrespondingPdmObj = 0,
        DuplicateSourceFile = 1,
        DuplicateSourcePart = 2,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum InputItemList
    {
        Invalid = -1,
        BomPartsInSession = 0,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum ControlSetting
    {
        Invalid = -1,
        Action = 0,
        ActionData = 1,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum CorrespondingPartAction
    {
        Invalid = -1,
        NoPart = 0,
        CreateCorrespondingPart = 1,
        QueryForCorrespondingPart = 2,
        RelateCorrespondingPart = 3,
        FirstPartInSession = 4,
        DisplayMessage = 5,
        CustomNoPart = 6,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum CustomAction
    {
        Invalid = -1,
        CallCustomServerMethod = 0,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum PdmUpdateDialog
    {
        CurrentAutonameRule = 0,
        ShowCreateDialogsDuringUpdate = 1,
        MoveRelsToCurrent = 2,
        ReconnectAtUpdate = 3,
        UnlockAfterUpdate = 4,
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum MethodOutputDataType
    {
        Invalid = -1,
        OutputInfoDict = 0,
        TableData = 1
    }
}

namespace PwbServerAddin.PwbApi
{
    public enum TableDataAttr
    {
        Invalid = -1,
        ColumnNames = 0,
        ColumnWidths = 1,
        NlsValueColumns = 2,
        RowNames = 3,
        ShowRowNames = 4,
        CorrespDlgOrdinal = 5,
        Content = 6
    }
}
