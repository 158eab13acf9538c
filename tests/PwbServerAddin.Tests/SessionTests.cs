/*
 * Covers the session functions of the request handler: login, logout, getPwbSessionInformation and
 * setPwbSessionConfig. It also covers the faults for an unknown function and a changed
 * configuration timestamp. Each test starts from a fresh store from Host, sends one CATIA request
 * and reads the answer by XPath.
 */
using System.Xml;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class SessionTests
    {
        [Fact]
        public void LoginAndLogoutSucceed()
        {
            var store = Host.NewStore();
            // "status/@success" is relative to the answer element, so login's status must be its
            // direct child, while the logout check accepts it at any depth.
            Assert.Equal("true", Host.Value(Host.Send(store, "<request cadClient='CATIA'><function name='login' information='-'/></request>"), "status/@success"));
            Assert.Equal("true", Host.Value(Host.Send(store, "<request cadClient='CATIA'><function name='logout' information='-'/></request>"), "//status/@success"));
        }

        [Fact]
        public void SessionInformationListsTheConfigurationAndTheMissingMethods()
        {
            var store = Host.NewStore();
            Host.Setting(store, "MaxQueryResults", "7");
            Host.Method(store, "PresentMethod", "return this;");
            // The methods list names one registered and one unregistered Method. Only the
            // unregistered one is answered as missingMethodOnServer, while the o node gets the
            // settings and the default configuration name.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='getPwbSessionInformation' information='-'><o/><methods><a name='PresentMethod'/><a name='AbsentMethod'/></methods></function></request>");

            Assert.Equal("7", Host.Value(response, "//o/a[@name='MaxQueryResults']"));
            Assert.Equal("Configuration", Host.Value(response, "//o/a[@name='PwbConfigurationItemName']"));
            Assert.Equal("AbsentMethod", Host.Value(response, "//missingMethodOnServer"));
        }

        [Fact]
        public void SessionConfigAnswersTheOverriddenSetting()
        {
            var store = Host.NewStore();
            // A setting given in the request's d element overrides the stored one, and the
            // answered o carries the new value 3.
            XmlElement response = Host.Send(store, "<request cadClient='CATIA'><function name='setPwbSessionConfig' information='-'><o><d><a name='MaxQueryResults'>3</a></d></o></function></request>");
            Assert.Equal("3", Host.Value(response, "//o/a[@name='MaxQueryResults']"));
        }

        [Fact]
        public void AnUnknownFunctionFaults()
        {
            Assert.Contains("unknown function 'noSuchFunction'", Host.Fault(Host.NewStore(), "<request cadClient='CATIA'><function name='noSuchFunction' information='-'/></request>"));
        }

        [Fact]
        public void AChangedConfigurationFaults()
        {
            // A PwbConfigItemTimeStamp on the request that does not match the configuration makes
            // the query fault.
            Assert.Contains("Configuration changed", Host.Fault(Host.NewStore(), "<request cadClient='CATIA' PwbConfigItemTimeStamp='2000-01-01T00:00:00'><function name='query' information='-'><o><a name='Class'>/Part</a></o></function></request>"));
        }
    }
}
