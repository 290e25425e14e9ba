/*
 * Runs the legacy SSP client in one of three modes chosen by the arguments, after loading the
 * log4net configuration named by args[1]. With exactly two arguments it only checks that the
 * Client singleton and the connector library loaded, and exits 0. With a non-negative third
 * argument it starts the client, waits that many milliseconds, and exits 0 only if a connection
 * event arrived in that time. Otherwise it runs the FormSSP window for the SSP index in args[3].
 */
using log4net;
using log4net.Config;
using Obvimex.AnalogSensorTerminal;
using SSPConnectorManagerLib;
using SSPConnectorUtil;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace SSPConnectorApplication
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // args[1] is read before the argument count is checked, so at least two arguments are
            // needed; args[0] is not read here.
            XmlConfigurator.Configure(new FileInfo(args[1]));
            ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            Client client = Client.Instance;
            if (args.Length == 2)
            {
                if (client == null || !c_SSPConnectorManagerLib.IsLoaded)
                {
                    throw new DllNotFoundException("DLLの初期化に失敗しました");
                }
                Environment.ExitCode = 0;
                return;
            }
            // A non-numeric third argument makes int.Parse throw a FormatException.
            int timeout = int.Parse(args[2]);
            if (timeout >= 0)
            {
                object lockObject = new object();
                // The exit code starts at 1, and only the two handlers below set it to 0. Either
                // event does this, whether it reports a connect or a disconnect. The lock is there
                // because the handlers may run on the client's threads while the main thread
                // sleeps.
                Environment.ExitCode = 1;
                client.ControlConnect += delegate (bool isOn, int SSPIndex)
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                client.RawDataConnect += delegate (bool isOn, int SSPIndex)
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                string directory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                client.Start(directory + "\\libSspLegacyClient.xml");
                // The exit code is whatever the handlers set during this sleep; the method then
                // returns without ending the client.
                Thread.Sleep(timeout);
                return;
            }
            if (client == null || !c_SSPConnectorManagerLib.IsLoaded)
            {
                throw new DllNotFoundException("DLLの初期化に失敗しました");
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                // The window is visible only for -1; any other negative value, such as -2, starts
                // it minimized and hidden from the taskbar. It always connects on start.
                Application.Run(new FormSSP(int.Parse(args[3]), true, timeout == -1));
            }
            catch (Exception ex)
            {
                // Any exception escaping the window is shown in a message box, and the process
                // exits with code 1.
                MessageBox.Show("SSPUtil.cs [" + ex.GetType().Name + "] " + ex.Message + "!!");
                Environment.ExitCode = 1;
                return;
            }
            Environment.ExitCode = 0;
        }
    }
}
