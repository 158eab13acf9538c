using System;
using System.Xml;
using Aras.IOM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PwbServerAddin.Tests
{
    /// <summary>
    /// The tests' way in: a fresh store with the host data, as the start opens it, and requests
    /// sent through PwbServer.ProcessRequest.
    /// </summary>
    internal static class Host
    {
        public static Innovator NewStore() => PwbServerHost.Program.Open(null);

        public static XmlElement Send(Innovator innovator, string request)
        {
            var response = new XmlDocument();
            response.LoadXml(PwbServerHost.Program.Send(innovator, request));
            return response.DocumentElement;
        }

        /// <summary>The message of the fault that the request ends in.</summary>
        public static string Fault(Innovator innovator, string request) =>
            Assert.ThrowsAny<Exception>(() => PwbServerHost.Program.Send(innovator, request)).Message;

        public static Item Aml(Innovator innovator, string aml)
        {
            Item result = innovator.applyAML(aml);
            Assert.False(result.isError(), result.getErrorString());
            return result;
        }

        /// <summary>Stores a server Method whose C# body the store runs.</summary>
        public static void Method(Innovator innovator, string name, string code) =>
            Aml(innovator, "<AML><Item type='Method' action='add'><name>" + name + "</name><method_code><![CDATA[" + code + "]]></method_code></Item></AML>");

        /// <summary>Adds a setting to the configuration "Configuration".</summary>
        public static void Setting(Innovator innovator, string name, string value) =>
            Aml(innovator, "<AML><Item type='PwbConfiguration' action='edit' where=\"[PwbConfiguration].pwb_name='Configuration'\"><Relationships><Item type='PwbConfigurationToSetting' action='add'><related_id><Item type='PwbSetting' action='add'><pwb_name>" + name + "</pwb_name><pwb_value>" + value + "</pwb_value></Item></related_id></Item></Relationships></Item></AML>");

        public static string Value(XmlElement element, string xpath) => element.SelectSingleNode(xpath)?.InnerText;
    }
}
