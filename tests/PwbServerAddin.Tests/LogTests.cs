/*
 * Checks server logging: the per-user request log, per-method log files, and restriction to listed
 * users, all switched by Variable items in the store. Each test instance gets its own empty
 * folder, made in the constructor and deleted with its contents in Dispose, so files never pass
 * from one test to another. Nothing is written until PwbServerLogDir names that folder.
 */
using System;
using System.IO;
using Aras.IOM;
using Xunit;

namespace PwbServerAddin.Tests
{
    public class LogTests : IDisposable
    {
        const string Login = "<request cadClient='CATIA'><function name='login' information='-'/></request>";
        /// <summary>
        /// A GUID in "N" form makes the folder name unique per test instance.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "PwbLogTests_" + Guid.NewGuid().ToString("N"));

        public LogTests() => Directory.CreateDirectory(folder);

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>The log file of that prefix for the start's database and user.</summary>
        string LogFile(string prefix) => Path.Combine(folder, prefix + "PwbServerHost_admin.txt");

        /// <summary>
        /// Only adds a Variable; changing an existing one needs a separate edit by name, as the
        /// restriction test does.
        /// </summary>
        static void Variable(Innovator store, string name, string value) =>
            Host.Aml(store, "<AML><Item type='Variable' action='add'><name>" + name + "</name><value>" + value + "</value></Item></AML>");

        /// <summary>
        /// Calls getMethodResult with the method name and an empty body.
        /// </summary>
        static string MethodResult(string method) =>
            "<request cadClient='CATIA'><function name='getMethodResult' information='-'><o><a name='Method'>" + method + "</a><a name='MethodItemBody'></a></o></function></request>";

        [Fact]
        public void EachRequestWritesItsLinesToTheUsersLogOnlyWithTheLogFolderSet()
        {
            var store = Host.NewStore();
            // Before PwbServerLogDir exists, a request writes no file.
            Host.Send(store, Login);
            Assert.Empty(Directory.GetFiles(folder));

            Variable(store, "PwbServerLogDir", folder);
            Host.Send(store, Login);
            // Login and logout append to the same per-user request log, so the folder holds
            // exactly one file.
            Host.Send(store, Login.Replace("login", "logout"));
            string log = File.ReadAllText(LogFile("PwbServerLog_"));
            Assert.Contains("FunctionName:'login'", log);
            Assert.Contains("FunctionName:'logout'", log);
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void RestrictLogToUsersLeavesOutTheUsersItDoesNotList()
        {
            var store = Host.NewStore();
            Host.Method(store, "Logging", @"using (var log = new PwbLogApi(this)) log.Log(""from the method""); return this.getInnovator().newResult(""ok"");");
            Variable(store, "PwbServerLogDir", folder);
            // The value is a '|'-separated list of logins; while the calling user admin is absent
            // from it, neither the request log nor the method's log is written.
            Variable(store, "PwbRestrictLogToUsers", "bob|carol");
            Host.Send(store, MethodResult("Logging"));
            Assert.Empty(Directory.GetFiles(folder));

            // Once admin is listed, the next request writes both the request log and the method's
            // own file.
            Host.Aml(store, "<AML><Item type='Variable' action='edit' where=\"[Variable].name='PwbRestrictLogToUsers'\"><value>bob|admin</value></Item></AML>");
            Host.Send(store, MethodResult("Logging"));
            Assert.True(File.Exists(LogFile("PwbServerLog_")));
            Assert.True(File.Exists(LogFile("PwbServerLog_Logging_")));
        }

        [Fact]
        public void ACustomerMethodsPwbLogApiWritesIntoItsOwnFile()
        {
            var store = Host.NewStore();
            Host.Method(store, "Logging", @"using (var log = new PwbLogApi(this)) log.Log(""from the method""); return this.getInnovator().newResult(""ok"");");
            Variable(store, "PwbServerLogDir", folder);
            Host.Send(store, MethodResult("Logging"));
            // PwbLogApi writes into a file whose prefix includes the method name, with each line
            // led by "Log from 'Logging' :" exactly as matched.
            Assert.Contains("Log from 'Logging' :from the method", File.ReadAllText(LogFile("PwbServerLog_Logging_")));
        }

        [Fact]
        public void ServerApiLogWritesTheMethodsFileAndAddLogLineTheRequestLog()
        {
            var store = Host.NewStore();
            Host.Method(store, "Api", @"
using (var api = new PwbServerApi(this)) {
  api.Log(""for the method log"");
  api.AddLogLine(""first line"");
  api.AddLogLine(""second line"");
  return api.GetResultItem();
}");
            Variable(store, "PwbServerLogDir", folder);
            // callServerMethod runs the Method Api, named after the '|' in information.
            Host.Send(store, "<request cadClient='CATIA'><function name='callServerMethod' information='MethodType-SkriptApi|Api'/></request>");
            // Log goes to the method's own file, while each AddLogLine line lands in the request
            // log as '| ' plus the text and a line end.
            Assert.Contains("Log from 'Api':for the method log", File.ReadAllText(LogFile("PwbServerLog_Api_")));
            string log = File.ReadAllText(LogFile("PwbServerLog_"));
            Assert.Contains("| first line" + Environment.NewLine, log);
            Assert.Contains("| second line" + Environment.NewLine, log);
        }
    }
}
