using System.Collections.Generic;
using PdmActions;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class XmlUtilsTests
    {
        // Every request handler reads its input through these path look-ups.
        [Fact]
        public void PathLookUpsFollowTheNamedChildren()
        {
            var xml = new XmlUtils();
            var function = xml.ParseXml("<function name='query'><o><a name='Class'>/Part</a><d><a name='item_number'>A*</a><a name='name'>x</a></d></o></function>");

            Assert.Equal("/Part", xml.GetElementValue(function, new List<string> { "o", "a" }));
            Assert.Equal(2, xml.FindChildElements(function, new List<string> { "o", "d", "a" }).Count);
            Assert.Equal("x", xml.FindFirstChild(function, new List<string> { "o", "d", "a" }, "name", "name").InnerText);
        }
    }
}
