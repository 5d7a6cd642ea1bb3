using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using LdapSynchronizationEngine;
using Xunit;

namespace TelroNex.Tests
{
    public class SynchronizationTests
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly StringWriter log = new StringWriter();
        private readonly SynchronizationService service;

        public SynchronizationTests()
        {
            var traceSource = new TraceSource("Test", SourceLevels.All);
            traceSource.Listeners.Add(new TextWriterTraceListener(log));
            this.service = new SynchronizationService(traceSource);
        }

        private void Run()
        {
            // Reflection means this test breaks if the method is renamed or its signature changes.
            typeof(SynchronizationService).GetMethod("TimerCallback", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { null });
        }

        private Dictionary<string, Dictionary<string, object>> Users(Dictionary<string, object> put = null)
        {
            using (var client = new WebClient { Credentials = new NetworkCredential("telronex", "secret") })
            {
                if (put != null)
                {
                    client.UploadString($"http://127.0.0.1:8080/api/users/{put["id"]}", "PUT", serializer.Serialize(put));
                }
                return serializer.Deserialize<List<Dictionary<string, object>>>(client.DownloadString("http://127.0.0.1:8080/api/users")).ToDictionary(u => (string)u["login"]);
            }
        }

        [Fact]
        public void TimerCallbackSynchronizesRelatedGroupsIntoNorvinix()
        {
            // Two runs go concurrently and a third follows, to check that overlapping callbacks
            // still yield exactly three users.
            var thread = new Thread(Run);
            thread.Start();
            Run();
            thread.Join();
            var users = Users();
            Assert.Equal(new[] { "alice", "bob", "carol" }, users.Keys.OrderBy(k => k));
            Assert.Equal("Alice Smith|alice@example.com|+1 555 0101|Sales", string.Join("|", users["alice"]["name"], users["alice"]["email"], users["alice"]["phone"], users["alice"]["group"]));
            Assert.Equal("", users["bob"]["phone"]);
            Assert.Equal("Support", users["carol"]["group"]);

            // The email is changed directly on the server; the next run must restore the LDAP
            // value, because the engine PUTs whenever a mapped field differs.
            users["carol"]["email"] = "changed@example.com";
            Users(put: users["carol"]);
            Run();
            users = Users();
            Assert.Equal(3, users.Count);
            Assert.Equal("carol@example.com", users["carol"]["email"]);
            // Any logged Error event fails the test.
            Assert.DoesNotContain("Error", log.ToString());
        }

        [Theory]
        [InlineData("NorvinixPassword")]
        [InlineData("LdapPassword")]
        public void WrongPasswordMakesSynchronizeThrow(string password)
        {
            // The password is overwritten on the config object held in the service's private
            // "config" field, so the next run uses the wrong credential.
            typeof(EngineConfig).GetProperty(password).SetValue(typeof(SynchronizationService).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service), "wrong");
            Run();
            // TextWriterTraceListener writes events as "source type: id : message", so this
            // expects an Error event with id 2.
            Assert.Contains("Error: 2 : ", log.ToString());
        }
    }
}
