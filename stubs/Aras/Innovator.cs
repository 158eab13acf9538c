// Stand-in for the PLM host: Aras.IOM.Innovator, the host's entry to its item store.
using System.Xml;

namespace Aras.IOM
{
    public interface IServerConnection
    {
        string GetDatabaseName();
    }

    public class I18NSessionContext
    {
        public string ConvertNeutralToUtcDateTime(string value, string format) => value;
    }

    public class Innovator
    {
        public Innovator(string databaseName, string userName) { }

        public Item newItem() => null;
        public Item newItem(string type) => null;
        public Item newItem(string type, string action) => null;
        public Item applyAML(string AML) => null;
        public Item applySQL(string sql) => null;
        public Item applyMethod(string name, string body) => null;
        public Item getItemById(string type, string id) => null;
        public Item getItemByKeyedName(string type, string name) => null;
        public Item newError(string text) => null;
        public Item newResult(string text) => null;
        public XmlDocument newXMLDocument() => new XmlDocument();
        public Item getItemInDom(XmlNode node) => null;
        public string getUserID() => null;
        public IServerConnection getConnection() => null;
        public I18NSessionContext getI18NSessionContext() => new I18NSessionContext();
        public string getNextSequence(string name) => null;
    }
}
