/*
 * Entry point that configures log4net from the file in the second argument, then picks a mode.
 * With exactly two arguments it only checks that the client instance and SSP control library
 * loaded, exiting 0 or throwing. A non-negative timeout runs the client without a window and
 * reports through the exit code whether it connected. A negative timeout opens the form instead.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;

namespace SSPConnectorApplication
{
    class Program
    {
        static void Main(string[] args)
        {
            var log4netconfig = new FileInfo(args[1]);
            log4net.Config.XmlConfigurator.Configure(log4netconfig);
            log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            var client = Obvimex.RawDataReceiveClient.Client.Instance;
            if(args.Length == 2)
            {
                if (client == null || !SSPConnectorManagerLib.c_SSPConnectorManagerLib.IsLoaded)
                {
                    // SSP制御用LIBの読み込みに失敗しました
                    throw new DllNotFoundException("DLLの初期化に失敗しました");
                }
                Environment.ExitCode = 0;
                return;
            }
            // The third argument is both the sleep length in milliseconds and, by its sign, the
            // choice between headless and form mode.
            int timeout = int.Parse(args[2]);
            if (timeout >= 0)
            {
                object lockObject = new object();
                // Starts at 1 so the process fails unless a connect handler fires before the sleep
                // ends; either event sets 0.
                Environment.ExitCode = 1;
                client.ControlConnect += (_, __) =>
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                client.RawDataConnect += (_, __) =>
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                string path = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).Directory.FullName;
                // The configuration file is looked up beside the executable, not in the working
                // directory.
                client.Start($"{path}\\libSspClient.xml");
                System.Threading.Thread.Sleep(timeout);
                return;
            }
            else
            {
                if (client == null || !SSPConnectorManagerLib.c_SSPConnectorManagerLib.IsLoaded)
                {
                    // SSP制御用LIBの読み込みに失敗しました
                    throw new DllNotFoundException("DLLの初期化に失敗しました");
                }
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The fourth argument goes to the form, and only a timeout of exactly -1 sets
                    // its last flag.
                    Application.Run(new SSPConnectorUtil.FormSSP(int.Parse(args[3]), true, timeout == -1));
                }
                catch (Exception formEx)
                {
                    // Any exception escaping the form is shown to the user and becomes exit code
                    // 1.
                    MessageBox.Show("SSPUtil.cs [" + formEx.GetType().Name + "] " + formEx.Message + "!!");
                    Environment.ExitCode = 1;
                    return;
                }
                Environment.ExitCode = 0;
                return;
            }
        }
    }
}
