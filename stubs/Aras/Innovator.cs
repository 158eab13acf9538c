// Stand-in for the PLM host: Aras.IOM.Innovator, the host's entry to its item store (see Store.cs).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.Server.Core;
using Aras.Server.Security;

namespace Aras.IOM
{
    public interface IServerConnection
    {
        string GetDatabaseName();
    }

    /// <summary>The store keeps times as the host's neutral time, which here is UTC.</summary>
    public class I18NSessionContext
    {
        public string ConvertNeutralToUtcDateTime(string value, string format) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime time)
                ? time.ToString(format, CultureInfo.InvariantCulture) : value;
    }

    public class Innovator
    {
        /// <summary>The store opened last, for the host's static lookups such as Identity.GetByName.</summary>
        internal static Innovator Current;

        internal readonly Store store;
        readonly string databaseName;
        readonly IOMConnection connection;

        /// <summary>
        /// Opens a store and logs userName in. A databaseName that is a file path (it holds a directory
        /// separator or ends in ".db") opens that SQLite file, creating it if needed, so several runs
        /// share a store; any other name opens a fresh, empty store in memory. The User with that
        /// login_name is found, or added.
        /// </summary>
        public Innovator(string databaseName, string userName)
        {
            bool isFile = databaseName.IndexOfAny(new[] { '/', '\\' }) >= 0 || databaseName.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
            this.databaseName = isFile ? Path.GetFileNameWithoutExtension(databaseName) : databaseName;
            store = new Store(isFile ? databaseName : null);
            connection = new IOMConnection { inn = this, CCO = new CallContext { Permissions = new Permissions { inn = this } } };
            Current = this;
            Item user = newItem("User", "get");
            user.setProperty("login_name", userName);
            user = user.apply();
            if (user.isError())
            {
                user = newItem("User", "add");
                user.setProperty("login_name", userName);
                user = user.apply();
            }
            store.UserId = user.getItemByIndex(0).getID();
        }

        public Item newItem() => NewItem("<Item isNew='1' isTemp='1'/>");
        public Item newItem(string type) => newItem(type, null);

        /// <summary>An Item of that type and action; an add gets its new id here, as on the host.</summary>
        public Item newItem(string type, string action)
        {
            Item item = newItem();
            item.setType(type);
            if (action != null)
                item.setAction(action);
            if (action == "add")
                item.setID(Guid.NewGuid().ToString("N").ToUpperInvariant());
            return item;
        }

        Item NewItem(string aml)
        {
            var item = new Item { inn = this };
            item.loadAML(aml);
            return item;
        }

        public Item applyAML(string AML) => NewItem(AML).apply();

        /// <summary>Runs the SQL on the store; rows come back as Items named by their lower-case columns.
        /// T-SQL's leading SELECT TOP n becomes LIMIT n, and an aggregate right after a comparison
        /// (= MAX(..)), which SQLite refuses, a scalar sub-select (= (SELECT MAX(..))).</summary>
        public Item applySQL(string sql)
        {
            sql = sql.Trim().TrimEnd(';');
            Match top = Regex.Match(sql, @"^SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"([<>!]?=|<>|[<>])\s*((?:MAX|MIN)\s*\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\))", "$1 (SELECT $2)", RegexOptions.IgnoreCase);
            try
            {
                XmlDocument dom = Answer(out XmlElement result);
                foreach (var row in store.Query(sql))
                {
                    XmlElement item = (XmlElement)result.AppendChild(dom.CreateElement("Item"));
                    foreach (var column in row)
                        item.AppendChild(dom.CreateElement(XmlConvert.EncodeLocalName(column.Key))).InnerText = column.Value;
                }
                return Item.Of(this, dom);
            }
            catch (Exception e)
            {
                return Fault("1", e.Message, sql, "applySQL");
            }
        }

        /// <summary>Runs the Method item of that name with an Item of type Method whose content is body.</summary>
        public Item applyMethod(string name, string body)
        {
            Item input = newItem("Method", name);
            try
            {
                input.node.InnerXml = body ?? "";
            }
            catch (XmlException)
            {
                input.node.InnerText = body;
            }
            return store.RunMethod(name, input, this);
        }

        /// <summary>Carries out the Items: a Method's name as action runs that Method, the rest runs on the store.</summary>
        internal Item Apply(XmlElement[] items)
        {
            if (items.Length == 1 && !Store.IsAction(items[0].GetAttribute("action")))
                return store.RunMethod(items[0].GetAttribute("action"), new Item { inn = this, dom = items[0].OwnerDocument, node = items[0] }, this);
            XmlDocument dom = Answer(out XmlElement result);
            try
            {
                foreach (XmlElement item in items)
                    foreach (XmlElement found in store.Execute(item, dom, this))
                        result.AppendChild(found);
            }
            catch (AmlFault f)
            {
                return Fault(f.Code, f.Message, f.Detail, f.Source);
            }
            catch (Exception e)
            {
                return Fault("1", e.Message, e.ToString(), "Aras.Server.Core.InnovatorServerException");
            }
            return Item.Of(this, dom);
        }

        public Item getItemById(string type, string id) => Find(type, "id", id);
        public Item getItemByKeyedName(string type, string name) => Find(type, "keyed_name", name);

        Item Find(string type, string property, string value)
        {
            Item query = newItem(type, "get");
            query.setProperty(property, value);
            Item found = query.apply();
            return found.isError() ? null : found;
        }

        public Item newError(string text) => Fault("1", text, "", "");

        public Item newResult(string text)
        {
            XmlDocument dom = Answer(out XmlElement result);
            result.InnerText = text ?? "";
            Item item = Item.Of(this, dom);
            item.nodeList = null;   // a text result, not a collection of Items
            return item;
        }

        public XmlDocument newXMLDocument() => new XmlDocument();

        public Item getItemInDom(XmlNode node)
        {
            XmlElement element = node is XmlDocument document ? document.DocumentElement : (XmlElement)node;
            if (element.Name != "Item")
                element = (XmlElement)element.SelectSingleNode(".//Item");
            return new Item { inn = this, dom = node as XmlDocument ?? node.OwnerDocument, node = element };
        }

        public string getUserID() => store.UserId;
        public IServerConnection getConnection() => connection;
        public I18NSessionContext getI18NSessionContext() => new I18NSessionContext();

        /// <summary>
        /// The next value of the Sequence item of that name: prefix, the number padded with zeros to pad
        /// digits, suffix. The number is initial_value (default 1) first, then current_value + step
        /// (default 1); current_value is kept on the item. Null when there is no such Sequence.
        /// </summary>
        public string getNextSequence(string name)
        {
            Item sequence = Find("Sequence", "name", name);
            if (sequence == null)
                return null;
            long Number(string property, long otherwise) => long.TryParse(sequence.getProperty(property), out long n) ? n : otherwise;
            long next = string.IsNullOrEmpty(sequence.getProperty("current_value")) ? Number("initial_value", 1) : Number("current_value", 0) + Number("step", 1);
            Item update = newItem("Sequence", "edit");
            update.setID(sequence.getID());
            update.setProperty("current_value", next.ToString(CultureInfo.InvariantCulture));
            update.apply();
            return sequence.getProperty("prefix") + next.ToString(CultureInfo.InvariantCulture).PadLeft((int)Number("pad", 0), '0') + sequence.getProperty("suffix");
        }

        internal string DatabaseName => databaseName;

        /// <summary>A new answer document with an empty Result.</summary>
        internal XmlDocument Answer(out XmlElement result)
        {
            var dom = new XmlDocument();
            dom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='" + Item.Soap + "'><SOAP-ENV:Body><Result/></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            result = (XmlElement)dom.DocumentElement.FirstChild.FirstChild;
            return dom;
        }

        internal Item Fault(string code, string text, string detail, string source) => Item.Of(this, FaultDom(code, text, detail, source));

        internal static XmlDocument FaultDom(string code, string text, string detail, string source)
        {
            var dom = new XmlDocument();
            dom.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='" + Item.Soap + "'><SOAP-ENV:Body><SOAP-ENV:Fault>"
                + "<faultcode/><faultstring/><faultactor/><detail/></SOAP-ENV:Fault></SOAP-ENV:Body></SOAP-ENV:Envelope>");
            XmlNode fault = dom.DocumentElement.FirstChild.FirstChild;
            fault["faultcode"].InnerText = code ?? "";
            fault["faultstring"].InnerText = text ?? "";
            fault["faultactor"].InnerText = source ?? "";
            fault["detail"].InnerText = detail ?? "";
            return dom;
        }
    }
}
