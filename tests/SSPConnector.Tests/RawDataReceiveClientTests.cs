using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Obvimex.RawDataReceiveClient;
using Xunit;
using static SSPConnector.Tests.TestSupport;

namespace SSPConnector.Tests
{
    public class RawDataReceiveClientTests : IDisposable
    {
        /// <summary>
        /// Client.Instance is shared by every test, so the handlers set in the constructor replace
        /// those of the previous test.
        /// </summary>
        private readonly Client client = Client.Instance;
        /// <summary>
        /// The test thread polls this queue while the client's callbacks add to it, hence the
        /// concurrent collection.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();
        private readonly string dir = NewTempDir();
        private readonly int port = FreePort();
        private Process server;

        public RawDataReceiveClientTests()
        {
            client.ControlConnect = (connect, idx) => events.Enqueue($"ControlConnect {connect} {idx}");
            client.RawDataConnect = (connect, idx) => events.Enqueue($"RawDataConnect {connect} {idx}");
            client.RawDataReceived = (data, idx) => events.Enqueue($"RawDataReceived {idx} {string.Join(",", data)}");
            client.WebSocketExceptionReceived = message => events.Enqueue("WebSocketException " + message);
        }

        public void Dispose()
        {
            client.End();
            // The check skips tests that never started a server or already killed it.
            if (server != null && !server.HasExited)
            {
                server.Kill();
            }
        }

        private void WaitFor(string e, int timeoutMs = 15000) => WaitUntil(() => events.Contains(e), timeoutMs);

        // One Server element; change is "Attribute=value", where "-" leaves the attribute (or ConnectWebAPI) out.
        private string Server(string change = "")
        {
            var values = new Dictionary<string, string>
            {
                ["Port"] = port.ToString(), ["IP"] = "127.0.0.1", ["Name"] = "SSP1", ["ReconnectInterval"] = "1", ["ReconnectTimeout"] = "2",
                ["KeepAliveInterval"] = "30", ["URI"] = "http://127.0.0.1:" + port, ["APIKey"] = "key", ["ConnectWebAPI"] = ""
            };
            // Splitting at the first '=' only keeps any further '=' in the value, and a change
            // with no '=' leaves the defaults. For example "Port=-" drops Port. "ConnectWebAPI=-"
            // drops the whole child element, since ConnectWebAPI is never written as an attribute.
            var pair = change.Split(new[] { '=' }, 2);
            if (pair.Length == 2)
            {
                values[pair[0]] = pair[1];
            }
            string Attributes(params string[] names) => string.Concat(names.Where(n => values[n] != "-").Select(n => $" {n}=\"{values[n]}\""));
            return $"<Server{Attributes("Port", "IP", "Name", "ReconnectInterval", "ReconnectTimeout", "KeepAliveInterval")}>"
                + (values["ConnectWebAPI"] == "-" ? "" : $"<ConnectWebAPI{Attributes("URI", "APIKey")} />") + "</Server>";
        }

        private string WriteConfig(string xml)
        {
            var path = Path.Combine(dir, "libSspClient.xml");
            File.WriteAllText(path, xml);
            return path;
        }

        private void StartServer()
        {
            // In server mode StartStub passes the key "key", which matches the default APIKey
            // above.
            server = StartStub("server", port);
            WaitForListener(port);
        }

        [Fact]
        public void Connection_capture_and_End_bring_raw_data_without_time_tags_and_ControlConnect_false()
        {
            StartServer();
            client.Start(WriteConfig("<libSspClient>" + Server() + "</libSspClient>"));
            WaitFor("ControlConnect True 0");

            Assert.True(client.CaptureControl(true, 0));
            WaitFor("RawDataConnect True 0");
            WaitFor("RawDataReceived 0 1,2,3,4,5,6,7,8");
            WaitFor("RawDataReceived 0 -1,-2,-3,-4,-5,-6,-7,-8");

            Assert.True(client.CaptureControl(false, 0));
            WaitFor("RawDataConnect False 0");

            client.End();
            WaitFor("ControlConnect False 0");
            Assert.False(client.CaptureControl(true, 0));
        }

        [Fact]
        public void CaptureControl_is_false_for_a_wrong_api_key_or_an_index_out_of_range()
        {
            StartServer();
            client.Start(WriteConfig("<libSspClient>" + Server("APIKey=wrong") + "</libSspClient>"));
            WaitFor("ControlConnect True 0");
            // With a wrong key the control connection still comes up, but capture is refused;
            // index 1 is out of range because the config has one server.
            Assert.False(client.CaptureControl(true, 0));
            Assert.False(client.CaptureControl(true, 1));
            Assert.DoesNotContain("RawDataConnect True 0", events);
        }

        [Fact]
        public void Lost_server_fires_ControlConnect_false_then_WebSocketException_after_ReconnectTimeout()
        {
            StartServer();
            client.Start(WriteConfig("<libSspClient>" + Server() + "</libSspClient>"));
            WaitFor("ControlConnect True 0");
            server.Kill();
            // Timing starts at the kill, so with the default ReconnectTimeout of 2 the timeout
            // message, which carries the server's Name, must not arrive before 2000 ms.
            var lost = Stopwatch.StartNew();
            WaitFor("ControlConnect False 0");
            WaitFor("WebSocketException SSP1 : WebSocket reconnection timeout.");
            Assert.True(lost.ElapsedMilliseconds >= 2000);
        }

        [Fact]
        public void Stop_while_waiting_to_reconnect_ends_the_retries()
        {
            // No server is listening yet, so the client retries every second (ReconnectInterval 1)
            // with a timeout far beyond the test's length.
            client.Start(WriteConfig("<libSspClient>" + Server("ReconnectTimeout=30") + "</libSspClient>"));
            Thread.Sleep(500);
            client.Stop();
            // The server comes up after Stop and gets 2.5 seconds, more than two reconnect
            // intervals, so any retry still running would have time to connect.
            StartServer();
            Thread.Sleep(2500);
            Assert.DoesNotContain("ControlConnect True 0", events);
        }

        [Theory]
        [InlineData("<other />", "Invalid Config file : ")]
        [InlineData("Port=-", "0 server element doesn't have @Port attribute")]
        [InlineData("Port=x", "0 server element Port is out of range(1024 to 65000) : x")]
        [InlineData("Port=80", "0 server element Port is out of range(1024 to 65000) : 80")]
        [InlineData("IP=-", "0 server element doesn't have @IP attribute")]
        [InlineData("Name=-", "0 server element doesn't have @Name attribute")]
        [InlineData("Name=a/b", "0 server element @Name contains special characters")]
        [InlineData("ReconnectInterval=-", "0 server element doesn't have @ReconnectInterval attribute")]
        [InlineData("ReconnectInterval=x", "0 server element ReconnectInterval is out of range(1 to 86400) : x")]
        [InlineData("ReconnectInterval=0", "0 server element ReconnectInterval is out of range(1 to 86400) : 0")]
        [InlineData("ReconnectTimeout=-", "0 server element doesn't have @ReconnectTimeout attribute")]
        [InlineData("ReconnectTimeout=x", "0 server element ReconnectTimeout is out of range(1 to 86400) : x")]
        [InlineData("ReconnectTimeout=86401", "0 server element ReconnectTimeout is out of range(1 to 86400) : 86401")]
        [InlineData("KeepAliveInterval=-", "0 server element doesn't have @KeepAliveInterval attribute")]
        [InlineData("KeepAliveInterval=x", "0 server element KeepAliveInterval is out of range(5 to 300) : x")]
        [InlineData("KeepAliveInterval=4", "0 server element KeepAliveInterval is out of range(5 to 300) : 4")]
        [InlineData("ConnectWebAPI=-", "0 server element doesn't have ConnectWebAPI attribute")]
        [InlineData("URI=-", "0 server element doesn't have ConnectWebAPI @URI attribute")]
        [InlineData("APIKey=-", "0 server element doesn't have ConnectWebAPI @APIKey attribute")]
        [InlineData("servers=0", "No valid server elements : ")]
        [InlineData("servers=6", "Too many server elements:6 max:5")]
        public void Start_rejects_an_invalid_config(string change, string message)
        {
            // A change takes one of three forms. Text starting with '<' is written as the whole
            // file. "servers=N" repeats the default element N times, and the servers key set in
            // Server is never read. Anything else is one element with that override.
            var servers = change.StartsWith("servers=") ? int.Parse(change.Substring(8)) : 1;
            var path = WriteConfig(change.StartsWith("<") ? change
                : "<libSspClient>" + string.Concat(Enumerable.Repeat(Server(change), servers)) + "</libSspClient>");
            var e = Assert.ThrowsAny<RawDataReceiveException>(() => client.Start(path));
            // Only the start of the message is compared, because messages such as "Invalid Config
            // file : " continue with text this test doesn't fix.
            Assert.StartsWith(message, e.Message);
        }
    }
}
