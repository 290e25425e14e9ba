using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The clients are singletons: their tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SSPConnector.Tests
{
    static class TestSupport
    {
        /// <summary>
        /// Found by climbing from the test assembly's folder to the first one holding
        /// SSPConnector.slnx. At the filesystem root GetDirectoryName returns null and Path.Combine
        /// throws, so a missing solution file ends in an exception.
        /// </summary>
        public static readonly string Root = FindRoot(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location));
        public static readonly short[][] Rows = { new short[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new short[] { -1, -2, -3, -4, -5, -6, -7, -8 } };

        private static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "SSPConnector.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir));
        }

        public static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without dashes, so each call gets a new folder;
            // the folders are not deleted.
            var dir = Path.Combine(Path.GetTempPath(), "ssp-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose, and the listener is stopped so the port is free for
            // the caller to hand out.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before any sleep and then every 50 ms; a failed Assert
            // throws and ends the test with "timed out".
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Thread.Sleep(50);
            }
        }

        public static Process Start(string file, string arguments, string workDir)
        {
            var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Both streams are redirected and read asynchronously with no handler attached, so the
            // child's output is read and dropped rather than filling a pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static int Run(string file, string arguments, string workDir)
        {
            var process = Start(file, arguments, workDir);
            Assert.True(process.WaitForExit(60000), file + " did not end");
            return process.ExitCode;
        }

        // Runs a stand-in from stubs/SspStub with the rows above as its samples.
        public static Process StartStub(string mode, params int[] ports)
        {
            var csv = Path.Combine(NewTempDir(), "rows.csv");
            File.WriteAllLines(csv, Rows.Select(row => string.Join(",", row)));
            var dll = Path.Combine(Root, "stubs", "SspStub", "bin", "Debug", "net10.0", "SspStub.dll");
            // For mode "server" and port 5000 the arguments are the quoted dll path, then server
            // 5000 key, then the quoted CSV path; other modes get no key.
            return Start("dotnet", $"\"{dll}\" {mode} {string.Join(" ", ports)} {(mode == "server" ? "key " : "")}\"{csv}\"", Root);
        }

        // A terminal stand-in also ends by itself once the client closes its connection, so it may be gone by the time Kill runs; Kill then throws one of two exceptions under Mono.
        public static void StopStub(Process stub)
        {
            try
            {
                stub.Kill();
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
            }
        }

        // A server stand-in is ready once its port takes connections.
        public static void WaitForListener(int port)
        {
            WaitUntil(() =>
            {
                try
                {
                    // A refused connection throws SocketException, and WaitUntil tries again.
                    new TcpClient("127.0.0.1", port).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }
    }
}
