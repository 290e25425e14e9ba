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
            XmlConfigurator.Configure(new FileInfo(args[1]));
            ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            Client instance = Client.Instance;
            if (args.Length == 2)
            {
                if (instance == null || !c_SSPConnectorManagerLib.IsLoaded)
                {
                    throw new DllNotFoundException("DLLの初期化に失敗しました");
                }
                Environment.ExitCode = 0;
                return;
            }
            int num = int.Parse(args[2]);
            if (num >= 0)
            {
                object lockObject = new object();
                Environment.ExitCode = 1;
                instance.ControlConnect += delegate (bool isOn, int SSPIndex)
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                instance.RawDataConnect += delegate (bool isOn, int SSPIndex)
                {
                    lock (lockObject)
                    {
                        Environment.ExitCode = 0;
                    }
                };
                string directory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                instance.Start(directory + "\\" + "libSspLegacyClient.xml");
                Thread.Sleep(int.Parse(args[2]));
                return;
            }
            if (instance == null || !c_SSPConnectorManagerLib.IsLoaded)
            {
                throw new DllNotFoundException("DLLの初期化に失敗しました");
            }
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(defaultValue: false);
                Application.Run(new FormSSP(int.Parse(args[3]), true, num == -1));
            }
            catch (Exception ex)
            {
                MessageBox.Show("SSPUtil.cs [" + ex.GetType().Name + "] " + ex.Message + "!!");
                Environment.ExitCode = 1;
                return;
            }
            Environment.ExitCode = 0;
        }
    }
}
