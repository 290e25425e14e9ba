using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Obvimex.AnalogSensorTerminal;
using SSPConnectorUtil;
using Xunit;
using static SSPConnector.Tests.TestSupport;

namespace SSPConnector.Tests
{
    // SSPConnectorApplication.exe runs the RawDataReceive client, SSPConnectorApplication.LegacyClient.exe the AnalogSensorTerminal client.
    public class ApplicationTests
    {
        private static readonly string BinDir = Path.Combine(Root, "002_SSPConnectorApplication", "bin", "Debug", "net48");

        /// <summary>
        /// "x" fills args[0], which Main does not read; log4net.config becomes args[1], and any
        /// mode arguments follow.
        /// </summary>
        private static int RunApplication(string exe, string arguments) => Run("mono", exe + " x log4net.config " + arguments, BinDir);

        [Theory]
        [InlineData("SSPConnectorApplication.exe")]
        [InlineData("SSPConnectorApplication.LegacyClient.exe")]
        public void Check_mode_exits_0_when_the_libraries_load(string exe)
        {
            // No further arguments means exactly two, which selects the check mode.
            Assert.Equal(0, RunApplication(exe, ""));
        }

        [Theory]
        [InlineData("SSPConnectorApplication.exe")]
        [InlineData("SSPConnectorApplication.LegacyClient.exe")]
        public void Timeout_mode_exits_1_with_nothing_to_connect_to(string exe)
        {
            // A timeout of 1500 ms passes with no connection event, so the exit code stays 1.
            Assert.Equal(1, RunApplication(exe, "1500"));
        }

        [Fact]
        public void Timeout_mode_exits_0_when_the_server_stand_in_is_there()
        {
            var server = StartStub("server", 50080);
            try
            {
                WaitForListener(50080);
                Assert.Equal(0, RunApplication("SSPConnectorApplication.exe", "3000"));
            }
            finally
            {
                server.Kill();
            }
        }

        [Fact]
        public void Timeout_mode_exits_0_when_a_terminal_connects_and_stays_connected()
        {
            // The legacy client listens for terminals, so it is started first, and the terminal
            // only after the control port is open.
            var application = Start("mono", "SSPConnectorApplication.LegacyClient.exe x log4net.config 4000", BinDir);
            WaitForListener(50002);
            var terminal = StartStub("terminal", 50001, 50002);
            try
            {
                // The 60-second bound only keeps a hung process from blocking the test; the client
                // itself exits after its 4000 ms timeout.
                Assert.True(application.WaitForExit(60000));
                Assert.Equal(0, application.ExitCode);
            }
            finally
            {
                StopStub(terminal);
            }
        }

        [Fact]
        public void Window_row_shows_the_connection_and_counts_the_samples_after_a_capture()
        {
            var dir = NewTempDir();
            int rawPort = FreePort(), controlPort = FreePort();
            // The legacy FormSSP loads libSspLegacyClient.xml from its own assembly's folder on
            // start, so the config is written there.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(typeof(FormSSP).Assembly.Location), "libSspLegacyClient.xml"),
                $@"<libSspLegacyClient><SSP Name=""SSP1""><Port Type=""RawData"" No=""{rawPort}""><TextFileOutput MaxLine=""100"" DirPath=""{dir}/text"" />"
                + $@"</Port><Port Type=""Control"" No=""{controlPort}"" /></SSP></libSspLegacyClient>");
            FormSSP form = null;
            var created = new ManualResetEventSlim();
            // The form is created and run on an STA thread with its own message loop. created.Wait
            // ensures form is set before any Invoke.
            var ui = new Thread(() =>
            {
                form = new FormSSP(0, true, true);
                created.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            created.Wait();
            var terminal = StartStub("terminal", rawPort, controlPort);
            try
            {
                // Controls belong to the ui thread, so the first row is read through Invoke; it is
                // empty until a row exists.
                string[] Row() => (string[])form.Invoke(new System.Func<string[]>(() => form.Controls.OfType<ListView>().Single().Items
                    .Cast<ListViewItem>().Take(1).SelectMany(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)).ToArray()));
                WaitUntil(() => Row().SequenceEqual(new[] { "0", "Connected", "Connected", "0" }));
                form.Invoke(new MethodInvoker(() => form.Controls.OfType<Button>().Single().PerformClick()));
                // Each row holds 8 values, which is one sample, so the count must reach
                // Rows.Length.
                WaitUntil(() => Row().SequenceEqual(new[] { "0", "Connected", "Connected", Rows.Length.ToString() }));
                // Closing runs OnFormClosing, which stops the capture and ends the client.
                form.Invoke(new MethodInvoker(form.Close));
                ui.Join();
            }
            finally
            {
                StopStub(terminal);
            }
            // After the window has closed the client is ended and no terminal is connected, so a
            // capture request is refused.
            Assert.False(Client.Instance.CaptureControl(true, 0));
        }
    }
}
