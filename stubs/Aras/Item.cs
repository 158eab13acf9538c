// Stand-in for the PLM host: Aras.IOM.Item, a wrapper of AML.
// dom holds the AML or the answer (`<SOAP-ENV:Envelope><SOAP-ENV:Body><Result><Item …/></Result>` or a
// SOAP-ENV:Fault); node is the one Item it stands for, or else nodeList holds the Items of a collection
// (none or several), and isCollection() is true.
using System;
using System.Linq;
using System.Xml;

namespace Aras.IOM
{
    public class Item
    {
        public XmlDocument dom;
        public XmlElement node;
        public XmlNodeList nodeList;
        internal Innovator inn;

        internal const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        /// <summary>An Item over a document: the Items of its Result, else its top Items.</summary>
        internal static Item Of(Innovator inn, XmlDocument dom)
        {
            var item = new Item { inn = inn, dom = dom };
            item.Refresh();
            return item;
        }

        XmlElement Result() => dom?.DocumentElement?.LocalName == "Envelope" ? dom.DocumentElement.FirstChild?["Result"]
            : dom?.DocumentElement?.Name == "Result" ? dom.DocumentElement : null;

        void Refresh()
        {
            XmlNode root = Result() ?? dom.DocumentElement;
            XmlNodeList items = root == null || isError() ? null : root.Name == "Item" ? dom.SelectNodes("/Item") : root.SelectNodes("Item");
            node = items?.Count == 1 ? (XmlElement)items[0] : null;
            nodeList = node == null ? items : null;
        }

        Item Wrap(XmlNodeList list) => list.Count == 1 ? Wrap((XmlElement)list[0]) : new Item { inn = inn, dom = dom, nodeList = list };

        Item Wrap(XmlElement element) => new Item { inn = inn, dom = element.OwnerDocument, node = element };

        XmlElement Property(string name) =>
            node?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        XmlElement NewProperty(string name) => Property(name) ?? (XmlElement)node.AppendChild(dom.CreateElement(name));

        XmlElement Fault => dom?.GetElementsByTagName("Fault", Soap).OfType<XmlElement>().FirstOrDefault();

        string FaultPart(string name) => Fault?[name]?.InnerText ?? "";

        public string getID()
        {
            string id = getAttribute("id");
            return id != "" ? id : getProperty("id", "");
        }

        public void setID(string id) => setAttribute("id", id);
        public string getType() => getAttribute("type");
        public void setType(string type) => setAttribute("type", type);
        public string getAction() => getAttribute("action");
        public void setAction(string action) => setAttribute("action", action);
        public string getProperty(string name) => getProperty(name, null);

        /// <summary>The text of the property; for an item property holding an Item, that Item's id.</summary>
        public string getProperty(string name, string defaultValue)
        {
            XmlElement property = Property(name);
            if (property == null)
                return defaultValue;
            XmlElement nested = property["Item"];
            return nested == null ? property.InnerText : Wrap(nested).getID();
        }

        public void setProperty(string name, string value) => NewProperty(name).InnerText = value ?? "";

        public void removeProperty(string name)
        {
            XmlElement property = Property(name);
            property?.ParentNode.RemoveChild(property);
        }

        public string getAttribute(string attrName) => getAttribute(attrName, "");
        public string getAttribute(string attrName, string defaultValue) => node != null && node.HasAttribute(attrName) ? node.GetAttribute(attrName) : defaultValue;
        public void setAttribute(string attrName, string attrValue) => node.SetAttribute(attrName, attrValue);
        public void removeAttribute(string attrName) => node?.RemoveAttribute(attrName);
        public string getPropertyAttribute(string propertyName, string attributeName) => getPropertyAttribute(propertyName, attributeName, "");

        public string getPropertyAttribute(string propertyName, string attributeName, string defaultValue)
        {
            XmlElement property = Property(propertyName);
            return property != null && property.HasAttribute(attributeName) ? property.GetAttribute(attributeName) : defaultValue;
        }

        public void setPropertyAttribute(string propertyName, string attributeName, string attributeValue) =>
            NewProperty(propertyName).SetAttribute(attributeName, attributeValue);

        public string getPropertyCondition(string propertyName) => getPropertyAttribute(propertyName, "condition");
        public void setPropertyCondition(string propertyName, string condition) => setPropertyAttribute(propertyName, "condition", condition);

        /// <summary>The Item an item property holds; for a bare id, an Item of the property's type with that id.</summary>
        public Item getPropertyItem(string propertyName)
        {
            XmlElement property = Property(propertyName);
            if (property?["Item"] != null)
                return Wrap(property["Item"]);
            if (string.IsNullOrEmpty(property?.InnerText))
                return null;
            var doc = new XmlDocument();
            XmlElement item = (XmlElement)doc.AppendChild(doc.CreateElement("Item"));
            item.SetAttribute("type", property.GetAttribute("type"));
            item.SetAttribute("id", property.InnerText);
            return new Item { inn = inn, dom = doc, node = item };
        }

        public Item setPropertyItem(string propertyName, Item item)
        {
            XmlElement property = NewProperty(propertyName);
            property.InnerText = "";
            return Wrap((XmlElement)property.AppendChild(dom.ImportNode(item.node, true)));
        }

        public Item getRelatedItem() => getPropertyItem("related_id");
        public string getRelatedItemID() => getProperty("related_id");
        public void setRelatedItem(Item relatedItem) => setPropertyItem("related_id", relatedItem);
        public Item getRelationships() => Wrap(node.SelectNodes("Relationships/Item"));
        public Item getRelationships(string type) => Wrap(node.SelectNodes("Relationships/Item[@type='" + type + "']"));

        /// <summary>
        /// Gets the relationships of that type from the store into this Item; answers this Item with them in a
        /// document of its own, so that an XPath from the root sees no other Item of a collection this one is in.
        /// </summary>
        public Item fetchRelationships(string type)
        {
            Item query = inn.newItem(type, "get");
            query.setProperty("source_id", getID());
            Item found = query.apply();
            if (found.isError() && found.getErrorCode() != "0")
                return found;
            foreach (XmlNode old in node.SelectNodes("Relationships/Item[@type='" + type + "']"))
                old.ParentNode.RemoveChild(old);
            for (int i = 0; i < found.getItemCount(); i++)
                addRelationship(found.getItemByIndex(i));
            var own = new XmlDocument();
            return new Item { inn = inn, dom = own, node = (XmlElement)own.AppendChild(own.ImportNode(node, true)) };
        }

        public void addRelationship(Item relationship)
        {
            XmlElement relationships = node["Relationships"] ?? (XmlElement)node.AppendChild(dom.CreateElement("Relationships"));
            relationships.AppendChild(dom.ImportNode(relationship.node, true));
        }

        /// <summary>Adds the Items of item to this one, which becomes a collection; a blank newItem() is dropped.</summary>
        public void appendItem(Item item)
        {
            XmlElement result = Result();
            if (result == null)
            {
                XmlElement kept = node?.HasAttribute("type") == true ? node : null;
                dom = inn.Answer(out result);
                if (kept != null)
                    result.AppendChild(dom.ImportNode(kept, true));
            }
            foreach (XmlNode added in item.nodeList?.Cast<XmlNode>() ?? new XmlNode[] { item.node })
                result.AppendChild(dom.ImportNode(added, true));
            nodeList = result.SelectNodes("Item");
            node = null;
        }

        public Item newOR() => Wrap((XmlElement)node.AppendChild(dom.CreateElement("or")));
        public Item apply() => inn.Apply(node != null ? new[] { node } : nodeList.Cast<XmlElement>().ToArray());

        public Item apply(string method)
        {
            setAction(method);
            return apply();
        }

        public void loadAML(string AML)
        {
            dom = new XmlDocument();
            dom.LoadXml(AML);
            Refresh();
        }

        public Item getItemsByXPath(string xpath) => Wrap((node ?? (XmlNode)dom).SelectNodes(xpath));
        public int getItemCount() => node != null ? 1 : nodeList?.Count ?? 0;

        public Item getItemByIndex(int index)
        {
            XmlNode item = node != null ? (index == 0 ? node : null) : nodeList?[index];
            return item != null ? Wrap((XmlElement)item) : throw new ArgumentOutOfRangeException(nameof(index));
        }

        public bool isCollection() => node == null && nodeList != null;
        /// <summary>
        /// In this stub any fault makes isEmpty false. In Aras, a get that finds nothing answers a
        /// fault with code 0, and for that fault both isError and isEmpty are true.
        /// </summary>
        public bool isEmpty() => !isError() && getItemCount() == 0;
        public bool isError() => Fault != null;
        public string getErrorCode() => FaultPart("faultcode");
        public string getErrorString() => FaultPart("faultstring");
        public string getErrorDetail() => FaultPart("detail");
        public string getErrorSource() => FaultPart("faultactor");
        public string getResult() => Result()?.InnerText ?? "";
        public override string ToString() => node != null ? node.OuterXml : dom.OuterXml;
        public Item lockItem() => Act("lock");
        public Item unlockItem() => Act("unlock");

        Item Act(string action, params string[] properties)
        {
            Item request = inn.newItem(getType(), action);
            request.setID(getID());
            for (int i = 0; i + 1 < properties.Length; i += 2)
                request.setProperty(properties[i], properties[i + 1]);
            return request.apply();
        }

        /// <summary>0: not locked, 1: locked by the user logged in, 2: locked by another user.</summary>
        public int getLockStatus()
        {
            string lockedBy = getProperty("locked_by_id");
            return string.IsNullOrEmpty(lockedBy) ? 0 : lockedBy == inn.getUserID() ? 1 : 2;
        }

        public int fetchLockStatus()
        {
            Item current = inn.getItemById(getType(), getID());
            if (current != null)
                setProperty("locked_by_id", current.getProperty("locked_by_id"));
            return getLockStatus();
        }

        public Item promote(string state, string comments) => Act("promoteItem", "state", state, "comments", comments);
        public Innovator getInnovator() => inn;
    }
}
