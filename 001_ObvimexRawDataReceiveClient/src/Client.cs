/*
 * Reads the XML configuration, creates one RawDataReceiveClient per configured server, starts them
 * all, and reports their events through four public delegate properties. The receivers call back
 * into Instance from their own tasks and threads, so the handlers can run on background threads.
 * Start only takes effect on the first call or after End, because it returns early while the lists
 * hold entries; Stop halts the receivers but keeps the lists. CaptureControl finds a server by its
 * zero-based index and blocks on the web API call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.XPath;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace Obvimex.RawDataReceiveClient
{
    public sealed class Client
    {
        // シングルトンインスタンスの作成
        private static readonly Client instance = new Client();

        public static Client Instance => instance;

        // ロガーの作成
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static ILog Logger => logger;

        /// <summary>
        /// One receiver per entry in configs, at the same position, so an idx in a callback or in
        /// CaptureControl matches both lists.
        /// </summary>
        private List<RawDataReceiveClient> rawDataReceiveClients;

        private List<ConfigElement> configs;



        /// <summary>
        /// Raised with true when a receiver's WebSocket connects and with false when the connection
        /// drops or is stopped; idx is the server's HostIndex. It is invoked without a null check,
        /// so a handler must be set before Start.
        /// </summary>
        public delegate void WebSocketConnectHandler(bool connect, int idx);
        public WebSocketConnectHandler ControlConnect { get; set; }

        /// <summary>
        /// Raised with true on a capture start packet, and with false when a capture ends by a stop
        /// packet, a disconnect or Stop. It is invoked from the packet processing thread.
        /// </summary>
        public delegate void RawDataReceiveStartEndHandler(bool connect, int idx);
        public RawDataReceiveStartEndHandler RawDataConnect { get; set; }

        /// <summary>
        /// Receives the samples of one raw data message: eight 16-bit channel values per
        /// measurement, one measurement after another, with the time tags removed.
        /// </summary>
        public delegate void RawDataReceivedHandler(short[] receiveData, int idx);
        public RawDataReceivedHandler RawDataReceived { get; set; }

		/// <summary>
		/// Receives the message of the exception that ended a receiver's connection task; unlike
		/// the other delegates it is checked for null.
		/// </summary>
		public delegate void WebSocketExceptionHandler(string message);
        public WebSocketExceptionHandler WebSocketExceptionReceived { get; set; }

        // 外部から参照されないように、privateなコンストラクタ
        private Client()
        {
            rawDataReceiveClients = new List<RawDataReceiveClient>();
            configs = new List<ConfigElement>();
        }

        public void Start(String configXmlFilePath)
        {
            //事前チェック
            if (configs.Count != 0 || rawDataReceiveClients.Count != 0)
            {
                //すでに開始している
                return;
            }

            logger.Info("========DLL Start========");

            //初期設定値の取得
            var configModel = new ConfigModel();
            // A read or validation failure is logged and rethrown before anything is added to
            // configs, so the precheck still lets a later Start try again.
            try
            {
                configModel.ReadConfigFile(configXmlFilePath);
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                throw e;
            }

            logger.Info($"XML Read Success. Senspider {configModel.ConfigList.Count} devices.");


            //管理変数の初期化
            for (var i = 0; i < configModel.ConfigList.Count; i++)
            {
                configs.Add(configModel.GetConfigElement(i));
            }

            //RawDataReceiveClientの取得
            for (var i = 0; i < configModel.ConfigList.Count; i++)
            {
                var client = new RawDataReceiveClient(configs[i]);
                rawDataReceiveClients.Add(client);
            }

            //各RawDataReceiveClientを開始
            for (var i = 0; i < configModel.ConfigList.Count; i++)
            {
                // Each receiver gets the same continuation, which runs when that receiver's
                // connection task ends.
                rawDataReceiveClients[i].Start(onCloseWS());
            }

        }

        public void Stop()
        {
            // Stop leaves both lists filled, so a later Start returns at the precheck; End is
            // needed before restarting.
            for (int i = 0; i < rawDataReceiveClients.Count; i++)
            {
                rawDataReceiveClients[i].Stop();
            }
        }

        public void End()
        {
            for (int i = 0; i < rawDataReceiveClients.Count; i++)
            {
                rawDataReceiveClients[i].End();
            }
            // Emptying both lists resets the precheck in Start.
            rawDataReceiveClients.Clear();
            configs.Clear();
        }

        /// <summary>
        /// Blocks the caller on the asynchronous request through Result. Returns false for an idx
        /// outside 0..configs.Count-1 (for example idx 3 with three servers) or when the request
        /// does not report success.
        /// </summary>
        public bool CaptureControl(bool on, int idx)
        {
            bool result;
            if (idx >= configs.Count || idx < 0)
            {
                //該当するサーバの設定情報がない
                logger.Warn("Host index is outof range");
                return false;
            }
            var config = configs[idx];
            if (on)
            {
                //計測開始
                result = ExecWebAPI.RequestCaptureStart(config).Result;
                logger.Info($"{config.HostName},STRG command send");

            }
            else
            {
                //計測停止
                result = ExecWebAPI.RequestCaptureStop(config).Result;
                logger.Info($"{config.HostName},OTRG command send");
            }
            if (!result)
            {
                logger.Warn($"{config.HostName},{(on ? "Capture Start" : "Capture Stop")} API execution failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the continuation passed to each receiver. A faulted task carries an
        /// AggregateException whose inner exception, such as the RawDataReceiveException for a
        /// reconnection timeout, is logged and forwarded; a completed or canceled task has no
        /// exception and is ignored.
        /// </summary>
        private Action<Task> onCloseWS()
        {
            return task =>
            {
                if (task.Exception != null)
                {
                    logger.Warn(task.Exception.InnerException.Message);
                    WebSocketExceptionReceived?.Invoke(task.Exception.InnerException.Message);
                }
            };
        }
    }
}
