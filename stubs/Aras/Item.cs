// Stand-in for the PLM host: Aras.IOM.Item, a wrapper of AML.
using System.Xml;

namespace Aras.IOM
{
    public class Item
    {
        public XmlDocument dom;
        public XmlElement node;
        public XmlNodeList nodeList;

        public string getID() => null;
        public void setID(string id) { }
        public string getType() => null;
        public void setType(string type) { }
        public string getAction() => null;
        public void setAction(string action) { }
        public string getProperty(string name) => null;
        public string getProperty(string name, string defaultValue) => null;
        public void setProperty(string name, string value) { }
        public void removeProperty(string name) { }
        public string getAttribute(string attrName) => null;
        public string getAttribute(string attrName, string defaultValue) => null;
        public void setAttribute(string attrName, string attrValue) { }
        public void removeAttribute(string attrName) { }
        public string getPropertyAttribute(string propertyName, string attributeName) => null;
        public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue) => null;
        public void setPropertyAttribute(string propertyName, string attributeName, string attributeValue) { }
        public string getPropertyCondition(string propertyName) => null;
        public void setPropertyCondition(string propertyName, string condition) { }
        public Item getPropertyItem(string propertyName) => null;
        public Item setPropertyItem(string propertyName, Item item) => null;
        public Item getRelatedItem() => null;
        public string getRelatedItemID() => null;
        public void setRelatedItem(Item relatedItem) { }
        public Item getRelationships() => null;
        public Item getRelationships(string type) => null;
        public Item fetchRelationships(string type) => null;
        public void addRelationship(Item relationship) { }
        public void appendItem(Item item) { }
        public Item newOR() => null;
        public Item apply() => null;
        public Item apply(string method) => null;
        public void loadAML(string AML) { }
        public Item getItemsByXPath(string xpath) => null;
        public int getItemCount() => 0;
        public Item getItemByIndex(int index) => null;
        public bool isCollection() => false;
        public bool isEmpty() => false;
        public bool isError() => false;
        public string getErrorCode() => null;
        public string getErrorString() => null;
        public string getErrorDetail() => null;
        public string getErrorSource() => null;
        public string getResult() => null;
        public Item lockItem() => null;
        public Item unlockItem() => null;
        public int getLockStatus() => 0;
        public int fetchLockStatus() => 0;
        public Item promote(string state, string comments) => null;
        public Innovator getInnovator() => null;
    }
}
