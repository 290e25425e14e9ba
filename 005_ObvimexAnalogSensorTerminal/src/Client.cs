/*
 * Runs a TCP listener for each configured entry and data type, and passes what arrives to
 * subscribed handlers and to a StoreFileThread writer for each port. Client is a single shared
 * instance. The constructor builds one PortInfo per data type for each of AstConst.RegSspMax
 * entries. Start reads the configuration file, then binds, listens and begins accepting. Stop and
 * End tear this down. Accepting and receiving run as chained asynchronous callbacks:
 * AcceptCallback passes the socket to ConnectedTerminal, which starts BeginReceiveTerminal. The
 * read callbacks re-arm the receive until a zero-length read or a socket error leads to
 * DisConnectedTerminal, which re-arms the accept. The volatile state field gates the callbacks,
 * and the entry index reported in events is recovered from the local port through SearchIdx.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Obvimex.AnalogSensorTerminal.Literals;
using Obvimex.AnalogSensorTerminal.Model.Config;
using Obvimex.AnalogSensorTerminal.Exception;

using ControlInfo = System.Collections.Generic.Dictionary<Obvimex.AnalogSensorTerminal.Literals.DataType,bool>;

namespace Obvimex.AnalogSensorTerminal
{
    /// <summary>
    /// Holds one list slot per configured entry in connected and saveFlgList, and one in portDict
    /// per constant entry. Callbacks on thread-pool threads read and write these lists, so Start
    /// and Stop change them while state keeps callbacks out.
    /// </summary>
    public sealed class Client
    {
        //イベントハンドラのデリゲート
        /// <summary>
        /// ソケット接続状態イベント（生データ）のハンドラ
        /// </summary>
        /// <param name="connect">ソケット接続コントロール</param>
        /// <param name="idx">ソケット番号</param>
        public delegate void RawDataConnectHandler(bool connect, int idx);
        /// <summary>
        /// ソケット接続状態イベント（制御データ）のハンドラ
        /// </summary>
        /// <param name="connect">ソケット接続コントロール</param>
        /// <param name="idx">ソケット番号</param>
        public delegate void ControlConnectHandler(bool connect, int idx);
        /// <summary>
        /// 生データ受信イベントのハンドラ
        /// </summary>
        /// <param name="receiveData">受信データ配列</param>
        /// <param name="idx">ソケット番号</param>
        public delegate void RawDataReceivedHandler(short[] receiveData, int idx);
        /// <summary>
        /// 制御データ受信イベントのハンドラ
        /// </summary>
        /// <param name="receiveString">受信コマンド</param>
        public delegate void ControlDataReceivedHandler(string receiveString);
        /// <summary>
        /// ファイルI/O例外イベントのハンドラ
        /// </summary>
        /// <param name="dataType">データの種類</param>
        /// <param name="filePath">例外発生ファイルパス</param>
        /// <param name="ex">支障が発生した例外</param>
        public delegate void FileIoExceptionReceivedHandler(DataType dataType, String filePath, SystemException ex);
        // イベント
        /// <summary>
        /// ソケット接続状態（生データ）変更イベント
        /// </summary>
        public event RawDataConnectHandler RawDataConnect;
        /// <summary>
        /// ソケット接続状態（制御データ）変更イベント
        /// </summary>
        public event ControlConnectHandler ControlConnect;
        /// <summary>
        /// 生データ受信イベント
        /// </summary>
        public event RawDataReceivedHandler RawDataReceived;
        /// <summary>
        /// 制御データ変更イベント
        /// </summary>
        public event ControlDataReceivedHandler ControlDataReceived;
        /// <summary>
        /// ファイルI/O例外発生イベント
        /// </summary>
        public event FileIoExceptionReceivedHandler FileIoExceptionReceived;
        // Properties
        /// <summary>
        /// SSPLegacyClientインスタンス
        /// </summary>
        public static Client Instance
        {
            get
            {
                return instance;
            }
        }
        /// <summary>
        /// ペアリング済みSSP接続状態
        /// </summary>
        public List<ControlInfo> Connected
        {
            get
            {
                return this.connected;
            }
        }
        // フィールド
        /// <summary>
        /// ペアリング済みSSPの数だけControlInfo型要素を持つ配列
        /// </summary>
        private List<ControlInfo> connected = new List<ControlInfo>();
        /// <summary>
        /// ポート情報の辞書の配列
        /// </summary>
        private List<Dictionary<DataType, PortInfo>> portDict = new List<Dictionary<DataType, PortInfo>>();
        /// <summary>
        /// SSPLegacyClientスレッドの状態
        /// </summary>
        private volatile AstThreadState state = AstThreadState.Init;
        /// <summary>
        /// Obvimex.xmlデータモデル
        /// </summary>
        private LibSspLegacyClientConfigModel configModel = new LibSspLegacyClientConfigModel();
        /// <summary>
        /// テキストファイル保存フラグの配列
        /// </summary>
        private List<bool> saveFlgList = new List<bool>();
        /// <summary>
        /// SSPソケットの情報を格納するクラス
        /// </summary>
        private class SensorTerminalInfo : IDisposable
        {
            /// <summary>
            /// Marks a terminal whose accept has not completed; ConnectedTerminal replaces it with
            /// 0.
            /// </summary>
            public const UInt64 NULL_ID = UInt64.MaxValue;                 //Accept完了前はNullID

            public UInt64 id = NULL_ID;                                     // ID

            public DataType dataType = DataType.None;

            public Socket socket = null;                                  // ソケット

            /// <summary>
            /// Set by the constructor from the data type and used both to allocate buffer and as
            /// the count passed to BeginReceive.
            /// </summary>
            public int bufferSize = 0;                                    // 受信バッファサイズ
            public Byte[] buffer = null;                                  // 受信バッファ

            public AsyncCallback readCallBack = null;                     // 受信コールバック

            /// <summary>
            /// Keeps received bytes across reads, so a 16-byte block split over two receives is
            /// joined before GetAstPacket takes it.
            /// </summary>
            public Queue<Byte> packetQueue = new Queue<Byte>();

            private bool isDisposed = false;

            public SensorTerminalInfo(DataType dataType)
            {
                switch (dataType)
                {
                    case DataType.RawData:
                        // Raw data gets a 32768-byte receive buffer; every other type gets 4096.
                        bufferSize = 4096 * 8;
                        break;
                    default:
                        bufferSize = 4096;
                        break;
                }
                this.dataType = dataType;

                buffer = new Byte[this.bufferSize];
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
            ~SensorTerminalInfo()
            {
                Dispose(false);
            }
            /// <summary>
            /// The isDisposed flag makes repeated calls do nothing, so Stop and
            /// DisConnectedTerminal can both dispose the same terminal without closing the socket
            /// twice.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (isDisposed) return;
                isDisposed = true;

                // ファイナライザからは、先に終了処理されたかもしれないソケットに触れない
                if (!disposing || socket == null) return;
                try
                {
                    // Shutdown throws SocketException when the peer is already gone; that is
                    // swallowed and the finally block still closes, disposes and nulls the socket.
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (SocketException)
                {
                }
                finally
                {
                    socket.Close();
                    socket.Dispose();
                    socket = null;
                }
            }

            /// <summary>
            /// Completes the pending BeginReceive and appends the bytes it delivered to
            /// packetQueue. It returns false when the socket is already gone or the read returned
            /// no bytes, which callers treat as a disconnect.
            /// </summary>
            public bool EnqueueTcpPacket(IAsyncResult ar)
            {
                if (socket == null) return false;

                // A SocketException from EndReceive is not caught here and reaches the catch block
                // in ReadRawDataCallback.
                int receiveSize = socket.EndReceive(ar);

                // A zero-byte result means the peer closed its side in an orderly way.
                if (receiveSize <= 0) return false;

                for (int i = 0; i < receiveSize; i++)
                {
                    this.packetQueue.Enqueue(this.buffer[i]);
                }
                return true;
            }
            /// <summary>
            /// Dequeues every whole 16-byte block that is waiting and returns them as one array, or
            /// returns null when fewer than 16 bytes are queued.
            /// </summary>
            public Byte[] GetAstPacket()
            {
                if( this.packetQueue.Count < 16 )
                {
                    return null;
                }

                // The count is rounded down to a multiple of 16. For example, 37 queued bytes
                // yield 32, and 5 stay queued for the next read. So a second call right after a
                // successful one always returns null.
                int getSize = (this.packetQueue.Count - (this.packetQueue.Count % 16));

                Byte[] getPacket = new Byte[getSize];

                for ( int i = 0; i < getSize; i++ )
                {
                    getPacket[i] = this.packetQueue.Dequeue();
                }

                return getPacket;
            }
        }

        /// <summary>
        /// ポート情報を格納するクラス
        /// </summary>
        private class PortInfo
        {
            public DataType dataType = DataType.None;
            public UInt16 port = 0;
            public Socket receptSocket = null;                                                   // 受信要求ソケット
            /// <summary>
            /// Keyed by the accepted socket, so DisConnectedTerminal can remove its entry with
            /// TryRemove.
            /// </summary>
            public ConcurrentDictionary<Socket, SensorTerminalInfo> terminals          // 監視対象のクライアントソケット
                = new ConcurrentDictionary<Socket, SensorTerminalInfo>();
            /// <summary>
            /// There is one writer per port, created once in the constructor and reused by every
            /// Start and Stop cycle.
            /// </summary>
            public StoreFileThread storeFileThread = null;                                        // StoreFileThreadクラスインスタンス

            public PortInfo( DataType dataType )
            {
                this.dataType = dataType;

                this.storeFileThread = new StoreFileThread{ DataType = dataType };
            }
            /// <summary>
            /// Scans the terminals linearly and returns the first whose id matches, or null when
            /// none does.
            /// </summary>
            public SensorTerminalInfo GetTermInfo(UInt64 id)
            {
                foreach (SensorTerminalInfo s in terminals.Values)
                {
                    if (s.id == id)
                        return s;
                }
                return null;
            }
        }// public class PortInfo

        /// <summary>
        /// SSPLegacyClientのユニークインスタンス
        /// </summary>
        private static Client instance = new Client();

        /// <summary>
        /// Builds one dictionary of PortInfo objects per constant entry, covering every DataType
        /// from RawData up to but not including DataTypeDim. It subscribes each writer's file error
        /// event to PostFileIoExceptionMessage once, for the whole life of the instance.
        /// </summary>
        private Client()
        {
            // ログ処理
            log4net.ILog logger = log4net.LogManager.GetLogger("LogUser");
            logger.Info(", ======== DLL Start ======== ");

            for (int i = 0; i < AstConst.RegSspMax; i++)
            {
                // ペアリング済みSSPの数だけポート情報の辞書を生成する
                Dictionary<DataType, PortInfo> portInfo = new Dictionary<DataType, PortInfo>();
                for (DataType datatype = DataType.RawData; datatype < DataType.DataTypeDim; datatype++)
                {
                    portInfo[datatype] = new PortInfo(datatype);
                    // StoreFileThreadで記録エラーが発生した際のイベントをClient内イベントの発火と紐づける
                    portInfo[datatype].storeFileThread.FileIoExceptionReceived += new StoreFileThread.FileIoExceptionReceivedHandler(PostFileIoExceptionMessage);
                }
                portDict.Add(portInfo);
            }

            // Leaving the Init state for Stop is what lets the first Start call get past its state
            // check.
            state = AstThreadState.Stop;
        }

        /// <summary>
        /// SSPへの接続を開始
        /// </summary>
        /// <param name="configXmlFilePath">Obvimex.xmlファイルのパス</param>
        /// <exception cref="Obvimex.AnalogSensorTerminal.Exception.AstException">SSPLegacyClientスレッドの状態がStopではない時</exception>
        public void Start(string configXmlFilePath)
        {
            int idx = 0;

            // ログファイル記録
            log4net.ILog logger = log4net.LogManager.GetLogger("LogUser");
            

            // A running client is stopped first, so calling Start again reloads the configuration
            // and rebinds.
            if (state == AstThreadState.Run)
            {
                Stop();
            }

            // Any state other than Stop at this point raises AstException.
            if (state != AstThreadState.Stop)
            {
                logger.Info(",Start failed.");
                throw new AstException("Start failed.");
            }

            configModel.ReadConfigFile(configXmlFilePath);
            saveFlgList.Clear();
            connected.Clear();

            // The n-th configuration dictionary is paired with portDict[n], and idx advances once
            // per configuration entry.
            foreach (Dictionary<DataType, LibSspLegacyClientConfigModel.ConfigElement> dict in configModel.Config)
            {
                // Only RawData and Control connection flags are tracked and reported through the
                // connect events.
                ControlInfo connectInfo = new Dictionary<DataType, bool>{
                    { DataType.RawData, false },
                    { DataType.Control, false }
                };
                Boolean saveFlg = true;

                // The configuration dictionary must contain a key for every data type in portDict;
                // a missing key raises KeyNotFoundException from the lookup below.
                foreach (PortInfo p in portDict[idx].Values)
                {
                    var receiveSet = dict[p.dataType];

                    //設定ファイルから取得した任意の保存先にテキストファイルを保存するかの処理
                    if( p.dataType == DataType.RawData )
                    {
                        // Only the raw data settings decide saving. For example, maxLine 0 with
                        // maxPacket 0, or both directories empty, turns saving off for the whole
                        // entry.
                        if( (receiveSet.maxLine == 0 && receiveSet.maxPacket == 0) ||
                            (receiveSet.dirPath == "" && receiveSet.binDirPath == ""))
                        {
                            saveFlg = false;
                        }
                    }
                    //StoreFileThreadクラスのプロパティに削除間隔を指定
                    p.storeFileThread.TextDirPath = receiveSet.dirPath;
                    // The writer settings are applied even when the port is unused, before the
                    // portNo check below.
                    p.storeFileThread.MaxLine = receiveSet.maxLine;
                    p.storeFileThread.BinDirPath = receiveSet.binDirPath;
                    p.storeFileThread.MaxPacket = receiveSet.maxPacket;

                    // A port number of -1 leaves this data type with no listening socket, and its
                    // port field keeps its earlier value.
                    if (receiveSet.portNo == -1)
                    {
                        // 使用しないポートの処理を回避する
                        continue;
                    }

                    // ソケットの初期化
                    p.receptSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    // TCPキープアライブの設定を行う
                    List<byte> aliveFlg = new List<byte>();
                    // These three 32-bit values follow the Windows tcp_keepalive layout: enabled,
                    // 5000 ms idle before the first probe, then 1000 ms between probes.
                    aliveFlg.AddRange(BitConverter.GetBytes(1));
                    aliveFlg.AddRange(BitConverter.GetBytes(5000));
                    aliveFlg.AddRange(BitConverter.GetBytes(1000));
                    p.receptSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    p.receptSocket.IOControl(IOControlCode.KeepAliveValues, aliveFlg.ToArray(), null);

                    EndPoint bindPoint = new IPEndPoint(IPAddress.Any, receiveSet.portNo);

                    try
                    {
                        // If binding fails, every listening socket in portDict is closed and the
                        // exception is rethrown. State then stays Stop, so Start may be called
                        // again.
                        p.receptSocket.Bind(bindPoint);
                    }
                    catch (SocketException)
                    {
                        // このStartで開いた受付ソケットを閉じてから例外を返す
                        this.portDict.ForEach(s =>
                        {
                            foreach (PortInfo portInfo in s.Values)
                            {
                                portInfo.receptSocket?.Close();
                                portInfo.receptSocket = null;
                            }
                        });
                        throw;
                    }
                    // The backlog allows up to 100 pending connections; each accept is re-armed
                    // only after a disconnect, so only one terminal per port is accepted at a
                    // time.
                    p.receptSocket.Listen(100);

                    // クライアント接続の受付を開始
                    p.receptSocket.BeginAccept(new AsyncCallback(AcceptCallback), p);

                    // SearchIdx matches on this value, so an entry's index can be recovered from a
                    // socket's local port.
                    p.port = (UInt16)receiveSet.portNo;
                }// foreach

                saveFlgList.Add(saveFlg);
                connected.Add(connectInfo);
                idx++;
            }// foreach

            // Callbacks only do work after this point, since each one returns early unless state
            // is Run.
            state = AstThreadState.Run;
        }

        /// <summary>
        /// SSPへの接続を停止
        /// </summary>
        public void Stop()
        {
            // Calling Stop when not running does nothing, so End and Start can call it
            // unconditionally.
            if (state != AstThreadState.Run) return;

            // State is set before any socket closes, so callbacks that complete during teardown
            // see Stop and return without re-arming receives or accepts.
            state = AstThreadState.Stop;

            this.portDict.ForEach(s =>
            {
                foreach (PortInfo portInfo in s.Values)
                {
                    //　受信要求ソケットを閉じる
                    if (portInfo.receptSocket != null)
                    {
                        try
                        {
                            portInfo.receptSocket.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                        finally
                        {
                            portInfo.receptSocket.Close();
                            portInfo.receptSocket.Dispose();
                            portInfo.receptSocket = null;
                        }
                    }

                    //　監視対象クライアントソケットのスレッドを停止する
                    portInfo.storeFileThread.Stop();
                    // Disposing each terminal shuts down and closes its socket and sets it to
                    // null, which the read callbacks check before touching it.
                    foreach (SensorTerminalInfo t in portInfo.terminals.Values)
                    {
                        t.Dispose();
                    }
                    portInfo.terminals.Clear();
                }// foreach
                this.configModel.Clear();
            });
        }// public void Stop()
        /// <summary>
        /// 開始済みのSSPリソースの解放を行う
        /// </summary>
        public void End()
        {
            // Stop runs first so no socket feeds a writer while End finishes each StoreFileThread.
            Stop();
            this.portDict.ForEach(s =>
            {
                foreach (PortInfo portInfo in s.Values)
                {
                    portInfo.storeFileThread.End();
                }
            });
        }// public void End()
        /// <summary>
        /// CaptureSwitchの書き込みを行う
        /// </summary>
        /// <param name="on">ONの時true</param>
        /// <param name="idx">ソケット番号</param>
        /// <returns></returns>
        public bool CaptureControl(bool on, int idx)
        {
            // ログファイル記録
            log4net.ILog logger = log4net.LogManager.GetLogger("LogUser");
            // The key list is indexed by idx only for log text, so idx must also be valid for it.
            List<string> connectKeys = configModel.GetSspList();

            // Returns false without sending when the client is not running.
            if (state != AstThreadState.Run) return false;

            // ConnectedTerminal gives every accepted terminal the id 0, so this finds the terminal
            // currently held on the entry's control port.
            UInt64 id = 0;

            PortInfo p = this.portDict[idx][DataType.Control];
            SensorTerminalInfo t = p.GetTermInfo(id);
            if (t == null) return false;

            Byte[] dataStrg = null;
            if (on)
            {
                logger.Info(connectKeys[idx] + ",STRG command send");
                // The commands are newline-terminated ASCII: STRG when on is true, OTRG otherwise.
                dataStrg = Encoding.ASCII.GetBytes("STRG\n");
            }
            else
            {
                logger.Info(connectKeys[idx] + ",OTRG command send");
                dataStrg = Encoding.ASCII.GetBytes("OTRG\n");
            }
            // True means the send was started, not that it finished; PostControlDataCallback
            // completes it. A SocketException when starting the send disconnects the terminal and
            // re-arms the accept.
            try
            {
                // 取得したコマンドの送信を行う
                t.socket.BeginSend(dataStrg, 0, dataStrg.Length, SocketFlags.None, new AsyncCallback(PostControlDataCallback), t);
            }
            catch (SocketException)
            {
                // 切断処理
                DisConnectedTerminal(t, idx);
                logger.Warn(",Command send failed.");
                return false;
            }

            return true;
        }// public bool CaptureControl(bool on, int idx)

        /// <summary>
        /// ペアリング済みのSSPキーリスト
        /// </summary>
        /// <returns></returns>
        public List<String> GetSspList()
        {
            return configModel.GetSspList();
        }

        /// <summary>
        /// クライアントからの接続を監視する
        /// </summary>
        /// <param name="ar"></param>
        private void AcceptCallback(IAsyncResult ar)
        {
            // idx stays 0 if EndAccept fails before the index is known.
            int idx = 0;

            // A completed accept is ignored once Stop has run, and no new accept is posted.
            if (state != AstThreadState.Run) return;

            PortInfo p = (PortInfo)ar.AsyncState;
            // The terminal object is created before EndAccept so the failure path has one to pass
            // to DisConnectedTerminal. Its socket is still null there, so nothing is removed and
            // the accept is simply re-armed.
            SensorTerminalInfo t = new SensorTerminalInfo(p.dataType);
            Socket c;
            try
            {
                // クライアントの待受を終了し、ソケットを生成し接続する
                c = p.receptSocket.EndAccept(ar);
                // Returns without re-arming the accept if EndAccept yields no socket.
                if (c == null) return;

                // 受信開始より前にクライアント接続を辞書で管理する
                p.terminals[c] = t;

                // An accepted socket's local port is the listening port, which SearchIdx maps back
                // to the entry index.
                IPEndPoint ipep = (IPEndPoint)c.LocalEndPoint;
                idx = SearchIdx(ipep.Port);

                // 接続時の処理
                ConnectedTerminal(t, c, idx);
            }
            catch (SocketException)
            {
                // Without an accepted socket, the index comes from the port stored on the
                // listener's PortInfo.
                idx = SearchIdx(p.port);

                // SSPソケットの切断処理
                DisConnectedTerminal(t, idx);

                return;
            }
            catch (ObjectDisposedException)
            {
                // Stopで閉じた受付ソケットの待ち受けが、次のStartの後に終わった
                return;
            }
        }// private void AcceptCallback(IAsyncResult ar)

        /// <summary>
        /// 受信完了/受信ソケット断の検出を監視する
        /// </summary>
        /// <param name="ar"></param>
        private void ReadRawDataCallback(IAsyncResult ar)
        {
            int idx = 0;

            // After Stop, no more data is processed and the receive chain ends here.
            if (state != AstThreadState.Run) return;

            SensorTerminalInfo t = (SensorTerminalInfo)ar.AsyncState;

            // A null socket means the terminal was already disposed by Stop or a disconnect.
            if (t.socket == null) return;

            try
            {
                // The index is resolved before EndReceive so the catch block can still disconnect
                // the right entry.
                IPEndPoint ipep = (IPEndPoint)t.socket.LocalEndPoint;
                idx = SearchIdx(ipep.Port);

                // The bytes are queued before the disconnect decision, so the last data received
                // before a close is still decoded and delivered.
                bool received = t.EnqueueTcpPacket(ar);

                // The loop body runs at most once per callback, because GetAstPacket takes every
                // whole block at once.
                Byte[] rawData = t.GetAstPacket();
                while(rawData != null)
                {
                    // Each 16-byte block gives eight 16-bit samples; for example, 48 bytes become
                    // 24 values.
                    short[] receiveData = new short[rawData.Length / 2];

                    // データ数が32ch単位でないことがある
                    System.Threading.Tasks.Parallel.For(0, rawData.Length / 2, (ch) =>
                    {
                        // Samples are little-endian: bytes 0x34 then 0x12 give 0x1234, which is
                        // 4660, and 0xFF 0xFF gives -1. Each iteration writes only its own slot.
                        receiveData[ch] = (Int16)(rawData[( ch * 2 ) + 1] << 8 | rawData[( ch * 2 ) + 0]);
                    });
                    // The save flag comes from Start; when it is false, samples still reach the
                    // handlers but are not queued for storage.
                    if (this.saveFlgList[idx] == true)
                    {
                        this.portDict[idx][t.dataType].storeFileThread.Enqueue(t.id, receiveData);
                    }
                    // Handlers run on this callback thread, so the next receive is posted only
                    // after all of them return.
                    PostRawDataToApp(receiveData, idx);

                    rawData = t.GetAstPacket();
                }

                // ソケットの切状態によって分岐する
                if (received)
                {
                    // Re-arming the receive here keeps one receive pending per terminal at a time.
                    BeginReceiveTerminal(t);
                }
                else
                {
                    // SSPソケットの切断処理
                    DisConnectedTerminal(t, idx);
                }
            }
            catch (SocketException)
            {
                // SSPソケットの切断処理
                DisConnectedTerminal(t, idx);
            }
        }// private void ReadRawDataCallback(IAsyncResult ar)
        /// <summary>
        /// 受信完了/受信ソケット断の検出を監視する
        /// </summary>
        /// <param name="ar"></param>
        private void ReadControlDataCallback(IAsyncResult ar)
        {
            // After Stop, no more control data is processed and the receive chain ends here.
            if (state != AstThreadState.Run) return;

            SensorTerminalInfo t = (SensorTerminalInfo)ar.AsyncState;

            if (t.socket == null) return;

            int idx = 0;
            try
            {
                IPEndPoint ipep = (IPEndPoint)t.socket.LocalEndPoint;
                idx = SearchIdx(ipep.Port);

                // Control data is read directly from the buffer without packetQueue; each receive
                // is handled as one unit.
                int receiveSize = t.socket.EndReceive(ar);

                // A command split across two TCP reads is delivered as two separate strings.
                if (receiveSize > 0)
                {// 受信サイズがゼロでなければ

                    // Code page 1252 maps each byte to exactly one character, so the string length
                    // equals receiveSize.
                    string receiveData = Encoding.GetEncoding(1252).GetString(t.buffer, 0, receiveSize);//受信した制御データパケットを文字列に変換
                    PostControlDataToApp(receiveData);                                                  //クライアントソフトに制御データを送信
                    // The same text is handed to the entry's control writer under the terminal id.
                    this.portDict[idx][t.dataType].storeFileThread.Enqueue(t.id, receiveData);          //制御データをバックグラウンドで記録する

                    // ソケットの切状態によって分岐する
                    BeginReceiveTerminal(t);
                }
                else
                {
                    // SSPソケットの切断処理
                    DisConnectedTerminal(t, idx);
                }
            }
            catch (SocketException)
            {
                // SSPソケットの切断処理
                DisConnectedTerminal(t, idx);
            }
        }// private void ReadControlDataCallback(IAsyncResult ar)
        /// <summary>
        /// コマンドの送信を完了する
        /// </summary>
        /// <param name="ar"></param>
        private void PostControlDataCallback(IAsyncResult ar)
        {
            if (state != AstThreadState.Run) return;

            SensorTerminalInfo t = (SensorTerminalInfo)ar.AsyncState;
            if (t.socket == null) return;

            // EndSend must pair with the BeginSend from CaptureControl; it is skipped if the
            // client stopped or the socket was disposed.
            t.socket.EndSend(ar);
        }// private void PostControlDataCallback(IAsyncResult ar)

        /// <summary>
        /// SSP-Legacyクライアントソフトへ状態を送信する
        /// </summary>
        private void PostConnectStateToApp(DataType dataType, int idx)
        {
            // Reports the current flag from connected for the entry, so ConnectedTerminal and
            // DisConnectedTerminal must update it first. Data types other than RawData and Control
            // raise nothing.
            switch (dataType)
            {
                case DataType.RawData:
                    if (RawDataConnect == null) break;
                    // Handlers are called one after another on the calling thread; an exception
                    // from one stops the rest.
                    foreach (RawDataConnectHandler d in RawDataConnect.GetInvocationList())
                    {
                        d(connected[idx][dataType],idx);
                    }
                    break;

                case DataType.Control:
                    if (ControlConnect == null) break;
                    foreach (ControlConnectHandler d in ControlConnect.GetInvocationList())
                    {
                        d(connected[idx][dataType], idx);
                    }
                    break;
            }
        }
        /// <summary>
        /// SSP-Legacyクライアントソフトへ生データを送信する
        /// </summary>
        /// <param name="receiveData"></param>
        private void PostRawDataToApp(short[] receiveData, int idx)
        {
            if (RawDataReceived == null) return;

            // Every handler receives the same array instance.
            foreach (RawDataReceivedHandler d in RawDataReceived.GetInvocationList())
            {
                d(receiveData, idx);
            }
        }
        /// <summary>
        /// SSP-Legacyクライアントソフトへ制御データを送信する
        /// </summary>
        /// <param name="receiveString"></param>
        private void PostControlDataToApp(string receiveString)
        {
            if (ControlDataReceived == null) return;

            foreach (ControlDataReceivedHandler d in ControlDataReceived.GetInvocationList())
            {
                d(receiveString);
            }
        }

        /// <summary>
        /// 接続処理
        /// </summary>
        /// <param name="terminal">ソケットの情報を格納する構造体</param>
        /// <param name="handler">ソケット</param>
        private void ConnectedTerminal(SensorTerminalInfo terminal, Socket handler,int idx)
        {
            // ログファイル記録
            log4net.ILog logger = log4net.LogManager.GetLogger("LogUser");
            List<string> connectKeys = configModel.GetSspList();

            // Id 0 is the value CaptureControl looks up. The socket must be set before the receive
            // starts, because BeginReceiveTerminal does nothing while it is null.
            terminal.id = 0;
            terminal.socket = handler;

            // ソケットの切状態によってコールバック先を設定する
            switch (terminal.dataType)
            {
                case DataType.RawData:
                    terminal.readCallBack = new AsyncCallback(ReadRawDataCallback);
                    break;
                case DataType.Control:
                    terminal.readCallBack = new AsyncCallback(ReadControlDataCallback);
                    break;
                // For an unexpected data type, this returns before the flag, the event and the
                // receive, leaving the socket in the terminals dictionary with no reads posted.
                // For known types, the flag is set before the event so handlers see true, and the
                // writer is started before the first receive can enqueue data.
                default:
                    // 何かエラー
                    return;
            }

            // クライアントソケットの接続状態管理を行う
            connected[idx][terminal.dataType] = true;

            // 接続完了を通知
            PostConnectStateToApp(terminal.dataType, idx);

            // 記録用スレッドを開始する
            this.portDict[idx][terminal.dataType].storeFileThread.Start();
            // 受信を開始する
            BeginReceiveTerminal(terminal);

            // Logs with the configuration key for the entry.
            logger.Info(connectKeys[idx] + ",Connected");

        }// private void ConnectedTerminal(SensorTerminalInfo terminal,Socket handler)

        /// <summary>
        /// 受信開始
        /// </summary>
        /// <param name="terminal">ソケットの情報を格納する構造体</param>
        private void BeginReceiveTerminal(SensorTerminalInfo terminal)
        {
            // Does nothing for a terminal that has already been disposed.
            if (terminal.socket == null) return;

            // Posts a read for the whole buffer, which is 32768 bytes for raw data and 4096
            // otherwise, with the terminal's own read callback and the terminal as state.
            terminal.socket.BeginReceive(terminal.buffer, 0, terminal.bufferSize,
                SocketFlags.None, terminal.readCallBack, terminal);
        }// private void BeginReceiveTerminal(SensorTerminalInfo terminal)

        /// <summary>
        /// 切断処理
        /// </summary>
        /// <param name="terminal">ソケットの情報を格納する構造体</param>
        /// <param name="idx">ソケット番号</param>
        private void DisConnectedTerminal(SensorTerminalInfo terminal,int idx)
        {
            // ログファイル記録
            log4net.ILog logger = log4net.LogManager.GetLogger("LogUser");
            List<string> connectKeys = configModel.GetSspList();

            //全てのソケットのスレッドを停止する
            this.portDict[idx][terminal.dataType].storeFileThread.Stop();

            // When called from a failed accept, the socket is null and there is nothing to remove.
            if (terminal.socket != null)
            {
                SensorTerminalInfo removed;
                // TryRemove succeeds for only one caller per socket, so the terminal is disposed
                // once even if two paths disconnect it.
                bool ret = this.portDict[idx][terminal.dataType].terminals.TryRemove(terminal.socket, out removed);
                if (ret)
                    removed.Dispose();
            }

            //全てのソケットを解除した時接続リストを解除する
            if (this.portDict[idx][terminal.dataType].terminals.Count == 0)
            {
                // The flag clears only when no terminal remains on that port.
                connected[idx][terminal.dataType] = false;
            }

            // 切断処理のエラーが起きても確実に呼ばれるように
            PostConnectStateToApp(terminal.dataType, idx);

            // Stopが受付ソケットとSSPリストを片付けた後は、待ち受けを再開しない
            if (state != AstThreadState.Run) return;

            // クライアントの待ち受けを開始する
            this.portDict[idx][terminal.dataType].receptSocket.BeginAccept(new AsyncCallback(AcceptCallback), this.portDict[idx][terminal.dataType]);

            // This line is reached only while running, after the accept has been posted again.
            logger.Info(connectKeys[idx] + ",Disconnected");

        }// private void DisConnectedTerminal(SensorTerminalInfo terminal)

        /// <summary>
        /// StoreFileThreadでのファイル操作時の例外をclient内イベントとして発火させる
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="filePath"></param>
        /// <param name="ex"></param>
        private void PostFileIoExceptionMessage(DataType dataType, String filePath, SystemException ex)
        {
            if (FileIoExceptionReceived == null) return;
            foreach (FileIoExceptionReceivedHandler d in FileIoExceptionReceived.GetInvocationList())
            {
                // Each handler is started asynchronously through BeginInvoke, so the writer that
                // raised the error continues without waiting for application code.
                d.BeginInvoke( dataType, filePath, ex, null, null );
            }
        }

        /// <summary>
        /// Walks every PortInfo of every entry and returns the index of the first entry owning a
        /// matching port. For example, with entry 0 on 5000/5001 and entry 1 on 5002/5003, port
        /// 5003 gives 1.
        /// </summary>
        private int SearchIdx(int portno)
        {
            int idx = 0;
            foreach(Dictionary<DataType,PortInfo> dict in portDict)
            {
                foreach(PortInfo info in dict.Values)
                {
                    if(info.port == portno)
                    {
                        return idx;
                    }
                }
                idx++;
            }

            // Returns -1 when no entry uses the port.
            return -1;
        }
    }// public class Client
}// namespace AnalogSensorTerminal
