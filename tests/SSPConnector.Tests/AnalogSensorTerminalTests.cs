/*
 * Tests the AnalogSensorTerminal Client singleton end to end. Each test writes a config file into
 * a fresh temp folder and opens real TCP connections to the client's raw-data and control ports.
 * Every test instance picks its own ports and subscribes handlers that turn each client event into
 * a string in a queue. Tests then wait until an exact expected string appears. Dispose ends the
 * client and removes the handlers, so the next test's shared singleton starts clean. One test
 * drives the internal StoreFileThread by reflection, and a theory checks the message each invalid
 * config produces.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Obvimex.AnalogSensorTerminal;
using Obvimex.AnalogSensorTerminal.Exception;
using Obvimex.AnalogSensorTerminal.Literals;
using Xunit;
using static SSPConnector.Tests.TestSupport;

namespace SSPConnector.Tests
{
    public class AnalogSensorTerminalTests : IDisposable
    {
        /// <summary>
        /// Client.Instance is one object shared by every test, so the handlers added in the
        /// constructor must be removed again in Dispose.
        /// </summary>
        private readonly Client client = Client.Instance;
        /// <summary>
        /// The client raises events on its own threads while the test thread reads the queue, which
        /// is why a concurrent queue is used.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();
        private readonly string dir = NewTempDir();
        private readonly int rawPort = FreePort();
        private readonly int controlPort = FreePort();

        public AnalogSensorTerminalTests()
        {
            client.RawDataConnect += OnRawDataConnect;
            client.ControlConnect += OnControlConnect;
            client.RawDataReceived += OnRawDataReceived;
            client.ControlDataReceived += OnControlDataReceived;
            client.FileIoExceptionReceived += OnFileIoException;
        }

        public void Dispose()
        {
            // The client is ended before the handlers are detached. The next test then gets a
            // stopped client with none of this instance's handlers still attached.
            client.End();
            client.RawDataConnect -= OnRawDataConnect;
            client.ControlConnect -= OnControlConnect;
            client.RawDataReceived -= OnRawDataReceived;
            client.ControlDataReceived -= OnControlDataReceived;
            client.FileIoExceptionReceived -= OnFileIoException;
        }

        /// <summary>
        /// Booleans format as True and False, and idx is the SSP's position in the config, so a raw
        /// connect of the first SSP reads "RawDataConnect True 0".
        /// </summary>
        private void OnRawDataConnect(bool connect, int idx) => events.Enqueue($"RawDataConnect {connect} {idx}");
        private void OnControlConnect(bool connect, int idx) => events.Enqueue($"ControlConnect {connect} {idx}");
        /// <summary>
        /// Values are comma-joined, so a received row of 1 to 8 for SSP 0 reads "RawDataReceived 0
        /// 1,2,3,4,5,6,7,8".
        /// </summary>
        private void OnRawDataReceived(short[] data, int idx) => events.Enqueue($"RawDataReceived {idx} {string.Join(",", data)}");
        private void OnControlDataReceived(string text) => events.Enqueue("ControlDataReceived " + text);
        private void OnFileIoException(DataType dataType, string path, SystemException ex) => events.Enqueue("FileIoException " + dataType);

        /// <summary>
        /// Matches a whole event string exactly, not a prefix.
        /// </summary>
        private void WaitFor(string e) => WaitUntil(() => events.Contains(e));

        // {R} and {C} stand for a valid RawData and Control port of SSP1.
        private string WriteConfig(string xml = "<libSspLegacyClient><SSP Name=\"SSP1\">{R}{C}</SSP></libSspLegacyClient>")
        {
            // The replacement order matters. {R} and the first {C} become ports with file output.
            // {MANY} then adds 101 SSP elements, each with a new {C}, which the second {C}
            // replacement turns into bare Control ports. Ports and folder are filled in last, so
            // they also reach the text the earlier replacements inserted. By default the raw text
            // output goes to dir/text with MaxLine 2, the bin output to dir/bin with MaxPacket 2,
            // and the control text to dir/conf.
            var path = Path.Combine(dir, "libSspLegacyClient.xml");
            File.WriteAllText(path, xml
                .Replace("{R}", "<Port Type=\"RawData\" No=\"{raw}\"><TextFileOutput MaxLine=\"2\" DirPath=\"{dir}/text\" /><BinFileOutput MaxPacket=\"2\" DirPath=\"{dir}/bin\" /></Port>")
                .Replace("{C}", "<Port Type=\"Control\" No=\"{ctrl}\"><TextFileOutput MaxLine=\"100\" DirPath=\"{dir}/conf\" /></Port>")
                .Replace("{MANY}", string.Concat(Enumerable.Range(0, 101).Select(i => $"<SSP Name=\"S{i}\">{{C}}</SSP>")))
                .Replace("{C}", "<Port Type=\"Control\" No=\"{ctrl}\" />")
                .Replace("{raw}", rawPort.ToString()).Replace("{ctrl}", controlPort.ToString()).Replace("{dir}", dir));
            return path;
        }

        /// <summary>
        /// Single throws unless exactly one file in the folder matches, so this also checks that no
        /// extra file was made.
        /// </summary>
        private string[] Read(string folder, string pattern) => File.ReadAllLines(Directory.GetFiles(Path.Combine(dir, folder), pattern).Single());

        /// <summary>
        /// BitConverter writes each short in machine byte order, two bytes each, so an 8-value row
        /// becomes 16 bytes.
        /// </summary>
        private static byte[] Bytes(short[][] rows) => rows.SelectMany(row => row.SelectMany(BitConverter.GetBytes)).ToArray();

        [Fact]
        public void Terminal_connect_and_disconnect_fire_connection_events()
        {
            client.Start(WriteConfig());
            using (new TcpClient("127.0.0.1", rawPort))
            using (new TcpClient("127.0.0.1", controlPort))
            {
                WaitFor("RawDataConnect True 0");
                WaitFor("ControlConnect True 0");
            }
            // Leaving the using block closes both connections, which must raise the disconnect
            // events for SSP 0.
            WaitFor("RawDataConnect False 0");
            WaitFor("ControlConnect False 0");
        }

        [Fact]
        public void Raw_data_is_received_and_saved_to_csv_and_bin_files_rotated_at_MaxLine_and_MaxPacket()
        {
            client.Start(WriteConfig());
            var rows = new[] { Rows[0], Rows[1], Rows[0] };
            using (var raw = new TcpClient("127.0.0.1", rawPort))
            {
                // All three rows go out in one 48-byte write, which is 3 times 16.
                raw.GetStream().Write(Bytes(rows), 0, 48);
                // The client may split the bytes over several events. This waits until the values
                // across all events add up to 24, which is 3 rows of 8. Splitting on commas counts
                // the values, because the event prefix stays attached to the first one.
                WaitUntil(() => events.Where(e => e.StartsWith("RawDataReceived 0 ")).Sum(e => e.Split(',').Length) == 24);
            }
            // Substring(18) strips "RawDataReceived 0 ", which is 15 + 1 + 1 + 1 characters. The
            // values joined across events must match the rows in the order sent.
            Assert.Equal(string.Join(",", rows.SelectMany(row => row)),
                string.Join(",", events.Where(e => e.StartsWith("RawDataReceived 0 ")).Select(e => e.Substring(18))));
            WaitFor("RawDataConnect False 0");
            // The files are read only after Stop, once the terminal has disconnected.
            client.Stop();

            // With MaxLine 2, the first two rows fill file -1 and the third row starts file -2.
            Assert.Equal(new[] { "1,2,3,4,5,6,7,8", "-1,-2,-3,-4,-5,-6,-7,-8" }, Read("text", "*-1.csv"));
            Assert.Equal(new[] { "1,2,3,4,5,6,7,8" }, Read("text", "*-2.csv"));
            // MaxPacket 2 splits the bin files the same way, so each 16-byte row counts as one
            // packet here.
            Assert.Equal(Bytes(new[] { Rows[0], Rows[1] }), File.ReadAllBytes(Directory.GetFiles(Path.Combine(dir, "bin"), "*-1.bin").Single()));
            Assert.Equal(Bytes(new[] { Rows[0] }), File.ReadAllBytes(Directory.GetFiles(Path.Combine(dir, "bin"), "*-2.bin").Single()));
        }

        [Fact]
        public void Control_text_is_received_and_saved_to_the_CONF_file_in_a_folder_relative_to_the_program()
        {
            // Only the temp folder's last name is used, which makes DirPath a relative path.
            var conf = Path.GetFileName(dir);
            client.Start(WriteConfig("<libSspLegacyClient><SSP Name=\"SSP1\"><Port Type=\"Control\" No=\"{ctrl}\"><TextFileOutput MaxLine=\"100\" DirPath=\"" + conf + "\" /></Port></SSP></libSspLegacyClient>"));
            using (var control = new TcpClient("127.0.0.1", controlPort))
            {
                control.GetStream().Write(Encoding.ASCII.GetBytes("READY"), 0, 5);
                WaitFor("ControlDataReceived READY");
            }
            WaitFor("ControlConnect False 0");
            client.Stop();
            // The current directory is not the program's folder
            var beside = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), conf);
            Assert.Equal(new[] { "READY" }, File.ReadAllLines(Directory.GetFiles(beside, "*CONF-1.txt").Single()));
            // The folder is deleted here because it lies outside the temp folder.
            Directory.Delete(beside, true);
        }

        [Fact]
        public void Stop_writes_the_control_messages_still_queued()
        {
            // StoreFileThread is not public, so it is built and driven through reflection.
            var type = typeof(Client).Assembly.GetType("Obvimex.AnalogSensorTerminal.StoreFileThread");
            var store = Activator.CreateInstance(type);
            type.GetProperty("DataType").SetValue(store, DataType.Control);
            type.GetProperty("TextDirPath").SetValue(store, dir);
            // MaxLine is a uint. At 1048576 all 10000 lines fit in file -1, so no rotation
            // happens.
            type.GetProperty("MaxLine").SetValue(store, 1048576u);
            type.GetMethod("Start").Invoke(store, null);
            var enqueue = type.GetMethod("Enqueue");
            for (var i = 0; i < 10000; i++)
            {
                enqueue.Invoke(store, new object[] { 0UL, "line " + i });
            }
            // Stop is called right after the last Enqueue, so the single CONF file must hold all
            // 10000 lines in order.
            type.GetMethod("Stop").Invoke(store, null);
            Assert.Equal(Enumerable.Range(0, 10000).Select(i => "line " + i), File.ReadAllLines(Directory.GetFiles(dir, "*CONF-1.txt").Single()));
        }

        [Fact]
        public void CaptureControl_sends_STRG_and_OTRG_to_the_connected_terminal()
        {
            client.Start(WriteConfig());
            // With no terminal on the control port, CaptureControl returns false.
            Assert.False(client.CaptureControl(true, 0));
            using (var control = new TcpClient("127.0.0.1", controlPort))
            {
                WaitFor("ControlConnect True 0");
                Assert.True(client.CaptureControl(true, 0));
                Assert.True(client.CaptureControl(false, 0));
                var received = new byte[10];
                // Read may return fewer bytes than asked for, so the loop keeps reading until all
                // 10 bytes of "STRG\n" and "OTRG\n" are in.
                for (var n = 0; n < 10; n += control.GetStream().Read(received, n, 10 - n))
                {
                }
                Assert.Equal("STRG\nOTRG\n", Encoding.ASCII.GetString(received));
            }
            WaitFor("ControlConnect False 0");
        }

        [Fact]
        public void FileIoExceptionReceived_when_the_output_folder_of_a_connected_terminal_cannot_be_made()
        {
            client.Start(WriteConfig());
            // Directory.Delete throws on a missing folder, so this relies on Start having made
            // dir/text. A file of the same name then stops the folder from being made when the
            // terminal connects.
            Directory.Delete(Path.Combine(dir, "text"));
            File.WriteAllText(Path.Combine(dir, "text"), "");
            using (new TcpClient("127.0.0.1", rawPort))
            {
                // The output failure arrives as an event with the port's DataType, not as an
                // exception from Start.
                WaitFor("FileIoException RawData");
            }
            WaitFor("RawDataConnect False 0");
        }

        [Fact]
        public void Start_that_fails_on_a_port_in_use_closes_the_ports_it_opened_so_that_a_retry_works()
        {
            var config = WriteConfig();
            // Holding the control port makes the first Start throw. The retry then succeeds only
            // if that failed Start released every port it had already bound.
            var busy = new TcpListener(IPAddress.Any, controlPort);
            busy.Start();
            Assert.Throws<SocketException>(() => client.Start(config));
            busy.Stop();
            client.Start(config);
            using (new TcpClient("127.0.0.1", rawPort))
            {
                WaitFor("RawDataConnect True 0");
            }
            WaitFor("RawDataConnect False 0");
        }

        [Fact]
        public void Start_after_Stop_reads_the_config_anew_and_receives_and_saves_again()
        {
            // The first config's raw port has no file output, so any csv found later must come
            // from the second config.
            client.Start(WriteConfig("<libSspLegacyClient><SSP Name=\"SSP1\"><Port Type=\"RawData\" No=\"{raw}\" />{C}</SSP></libSspLegacyClient>"));
            client.Stop();
            var config = WriteConfig();
            // After Stop nothing listens on the raw port any more, so connecting must fail.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", rawPort));
            client.Start(config);
            // GetSspList returns the names read from the new config.
            Assert.Equal(new[] { "SSP1" }, client.GetSspList());
            using (var raw = new TcpClient("127.0.0.1", rawPort))
            {
                raw.GetStream().Write(Bytes(new[] { Rows[0] }), 0, 16);
                WaitFor("RawDataReceived 0 1,2,3,4,5,6,7,8");
            }
            WaitFor("RawDataConnect False 0");
            client.Stop();
            Assert.Equal(new[] { "1,2,3,4,5,6,7,8" }, Read("text", "*-1.csv"));
        }

        [Theory]
        [InlineData("<other />", "Invalid Config file")]
        [InlineData("<libSspLegacyClient />", "Invalid Config file")]
        [InlineData("<libSspLegacyClient><SSP>{C}</SSP></libSspLegacyClient>", "Name tag doesn't have attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"\">{C}</SSP></libSspLegacyClient>", "The name length is invalid.")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S 1\">{C}</SSP></libSspLegacyClient>", "The name contains prohibited characters.")]
        [InlineData("<libSspLegacyClient>{MANY}</libSspLegacyClient>", "There are too many SSP informations.")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port No=\"1\" /></SSP></libSspLegacyClient>", "Port tag doesn't have Type attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Audio\" /></SSP></libSspLegacyClient>", "Invalid port type : Audio")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" /></SSP></libSspLegacyClient>", "Control port doesn't have No attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"x\" /></SSP></libSspLegacyClient>", "Control port No is value of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"70000\" /></SSP></libSspLegacyClient>", "Control port No is range of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\" Rate=\"x\" /></SSP></libSspLegacyClient>", "RawData port have invalid Rate")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><TextFileOutput /></Port></SSP></libSspLegacyClient>", "RawData port TextFileOutput doesn't have MaxLine attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><TextFileOutput MaxLine=\"x\" /></Port></SSP></libSspLegacyClient>", "RawData port TextFileOutput MaxLine is value of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><TextFileOutput MaxLine=\"0\" /></Port></SSP></libSspLegacyClient>", "RawData port TextFileOutput MaxLine is range of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><TextFileOutput MaxLine=\"1\" /></Port></SSP></libSspLegacyClient>", "RawData port TextFileOutput doesn't have DirPath attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><BinFileOutput /></Port></SSP></libSspLegacyClient>", "RawData port BinFileOutput doesn't have MaxPacket attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><BinFileOutput MaxPacket=\"x\" /></Port></SSP></libSspLegacyClient>", "RawData port BinFileOutput MaxPacket is value of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><BinFileOutput MaxPacket=\"1048577\" /></Port></SSP></libSspLegacyClient>", "RawData port BinFileOutput MaxPacket is range of illegal")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><BinFileOutput MaxPacket=\"1\" /></Port></SSP></libSspLegacyClient>", "RawData port BinFileOutput doesn't have DirPath attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><Channel /></Port></SSP></libSspLegacyClient>", "RawData port child tag Channel doesn't have No attribute")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"RawData\" No=\"1\"><Channel No=\"x\" /></Port></SSP></libSspLegacyClient>", "RawData port have invalid Channel No : x")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\">{R}</SSP></libSspLegacyClient>", "Can't find Control port entry")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"1\"><TextFileOutput MaxLine=\"1\" DirPath=\"{dir}/file/x\" /></Port></SSP></libSspLegacyClient>", "Can't access Control port TextFileOutput directory")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"1\"><BinFileOutput MaxPacket=\"1\" DirPath=\"{dir}/file/x\" /></Port></SSP></libSspLegacyClient>", "Can't access Control port BinFileOutput directory")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"1\" /></SSP><SSP Name=\"S\"><Port Type=\"Control\" No=\"2\" /></SSP></libSspLegacyClient>", "Senspider name is duplicated.")]
        [InlineData("<libSspLegacyClient><SSP Name=\"S\"><Port Type=\"Control\" No=\"1\" /></SSP><SSP Name=\"T\"><Port Type=\"Control\" No=\"1\" /></SSP></libSspLegacyClient>", "Port number is duplicated.")]
        public void Start_rejects_an_invalid_config(string xml, string message)
        {
            // A plain file named "file" makes DirPath {dir}/file/x impossible to create, which
            // drives the two "Can't access" cases.
            File.WriteAllText(Path.Combine(dir, "file"), "");
            // ThrowsAny also accepts subclasses of AstException. StartsWith allows text after the
            // expected message, as with "Invalid port type : Audio".
            var e = Assert.ThrowsAny<AstException>(() => client.Start(WriteConfig(xml)));
            Assert.StartsWith(message, e.Message);
        }
    }
}
