/*
 * Keeps one server's WebSocket connection and passes each complete message to a
 * PacketDataProcessThread. Start launches ConnectWebSocket as a background task and attaches the
 * caller's continuation. The loop connects and joins fragmented messages. On a WebSocket error it
 * retries every ReconnectInterval until ReconnectTimeout has passed since the connection was lost,
 * then stops itself and faults the task. Stop cancels the token, which ends receiving and any
 * reconnect wait, stops the processing thread and reports the disconnect through Client's
 * delegates.
 */
using log4net;
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;


namespace Obvimex.RawDataReceiveClient
{

    /// <summary>
    /// Connecting is the default value, so a client that has never connected counts as connecting.
    /// </summary>
    public enum ConnectState
    {
        Connecting = 0,
        Connected = 1,
        DisConnect = 2
    }


    public sealed class RawDataReceiveClient
    {

        /// <summary>
        /// Size of each receive buffer; longer messages arrive in several chunks and are joined
        /// below.
        /// </summary>
        private const int receiveChunkSize = 16380; // 16k(16380 bytes)

        /// <summary>
        /// Formatted with the IP address and port into the WebSocket URL.
        /// </summary>
        private const string ConnectingString = "ws://{0}:{1}/";

        //config要素
        private ConfigElement config;


        //connectState
        private ConnectState connectState;

        // 管理スレッドインスタンス
        // -コンストラクタ内で生成するため, readonly
        private readonly Client client = Client.Instance;

        // ,WebSocketキャンセルトークン用のインスタンス
        private CancellationTokenSource cancellationTokenSource;

        // データ処理スレッド
        private PacketDataProcessThread packetDataProcessThread;


        /// <summary>
        /// Init until Start, Run after Start, Stop after Stop; it is read and written both by
        /// callers and by the connection task.
        /// </summary>
        private volatile OperationState state;

        public RawDataReceiveClient(ConfigElement config)
        {
            // 初期値
            this.state = OperationState.Init;

            this.config = config;

            packetDataProcessThread = new PacketDataProcessThread(config.HostIndex);
        }

        public void Start(Action<Task> task)
        {

            // 事前チェック
            if (state == OperationState.Run)
            {
                // すでに開始している
                return;
            }

            //portNo==-1の場合は、非継続モードなので、処理自体しない
            if (config.PortNo == -1)
            {
                return;
            }

            string uri = string.Format(ConnectingString, config.IPAddress, config.PortNo);

            // A fresh token source for each Start, so a restart after Stop does not begin already
            // canceled.
            cancellationTokenSource = new CancellationTokenSource();
            // The task is not awaited; its outcome reaches the caller only through the
            // continuation.
            ConnectWebSocket(uri, cancellationTokenSource.Token).ContinueWith(task);
            // Set after the task is launched, so the loop may already be running.
            state = OperationState.Run;
        }

        /// <summary>
        /// Loops until cancellation, or until the socket leaves Open without an error. Each attempt
        /// creates a new ClientWebSocket, which is disposed when that attempt ends.
        /// </summary>
        async Task ConnectWebSocket(string uri, CancellationToken cancelToken)
        {
            // Start of the retry window. It is reset when an established connection is lost, so
            // the timeout counts from that loss; before the first connection it counts from when
            // this method starts.
            DateTime startedDateTime = DateTime.Now;

            while (true)
            {
                try
                {
                    using (var socket = new ClientWebSocket())
                    {

                        // The keepalive is applied before connecting. The connect itself uses
                        // CancellationToken.None, so Stop does not abort an attempt in progress;
                        // cancellation is seen at receive, at close or during the reconnect wait.
                        socket.Options.KeepAliveInterval = config.KeepAliveInterval;
                        //非同期でWebSocket接続する。
                        await socket.ConnectAsync(new Uri(uri), CancellationToken.None).ConfigureAwait(false);
                        connectState = ConnectState.Connected;
                        client.ControlConnect(true, config.HostIndex);
                        Client.Logger.Info($"{config.HostName},Connected");

                        // データ処理スレッド開始
                        packetDataProcessThread.Start();

                        //接続直後は状況がいろいろ想定されるので、計測スレッド起動はここではしない
                        byte[] stockBinary = new byte[0];
                        // stockBinary grows with each chunk, and writeLength is where the next
                        // chunk is copied; chunks of 16380 and 500 bytes make one 16880-byte
                        // message.
                        int writeLength = 0;
                        while (socket.State == WebSocketState.Open)
                        {
	                        var bytesReceived = new ArraySegment<byte>(new byte[receiveChunkSize]);
                            WebSocketReceiveResult receiveResult = await socket.ReceiveAsync(bytesReceived, cancelToken).ConfigureAwait(false);

                            // A close request from the server is answered and then turned into a
                            // WebSocketException, so the reconnect path below handles it.
                            if (receiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                //クロージングハンドシェイクのClose要求を受けたので、WebSocketExceptionで呼び出し側に処理を持ってもらう
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "client requested", cancelToken).ConfigureAwait(false);
                                Client.Logger.Info($"{config.HostName},WebSocket Output Close");
                                throw new WebSocketException("WebSocket Output Closed");
                            }

                            Array.Resize(ref stockBinary, stockBinary.Length + receiveResult.Count);
                            Array.Copy(bytesReceived.Array, 0, stockBinary, writeLength, receiveResult.Count);

                            if (!receiveResult.EndOfMessage)
                            {
                                writeLength += receiveResult.Count;
                            }
                            else
                            {
                                // The whole message is handed over and a new array is started, so
                                // the queued array is not changed afterwards.
                                packetDataProcessThread.Enqueue(stockBinary);
                                stockBinary = new byte[0];
                                writeLength = 0;
                            }

                        }
                        // Reached when the socket leaves Open without an exception; the method
                        // then ends instead of reconnecting.
                        Client.Logger.Info($"{config.HostName},ConnectWebSocket returned");
                        break;
                    }
                }
                catch (WebSocketException e)
                {
                    // Only the first failure after a connection resets the window and reports the
                    // loss; failed reconnect attempts skip this block and keep the original start
                    // time.
                    if (connectState == ConnectState.Connected)
                    {
                        //切断時に受信処理をしていたら中止する
                        packetDataProcessThread.EnQueueStopReceivingCommand();

                        startedDateTime = DateTime.Now;
                        connectState = ConnectState.Connecting;
                        client.ControlConnect(false, config.HostIndex);
                        Client.Logger.Info($"{config.HostName},Connecting");
                    }

                    // Stopされたら待ちを打ち切り、再接続しない
                    await Task.Delay(config.ReconnectInterval, cancelToken);

                    // With a 5 s interval and a 30 s timeout, attempts continue while less than 30
                    // s have passed since the loss, about six retries. If Stop cancels the delay,
                    // the cancellation leaves this catch block and ends the method with a canceled
                    // task, which the continuation does not report.
                    if ((DateTime.Now - startedDateTime) < config.ReconnectTimeout)
                    {
                        continue;
                    }

                    // Gives up: stops the processing thread and this client, then faults the task
                    // with the connection error as the inner exception, which the continuation
                    // reports.
                    Stop();
                    End();
                    throw new RawDataReceiveException(
                        String.Format(ErrorMessage.WebSocket_ConnectingError, config.HostName),
                        e
                    );
                }
                catch (OperationCanceledException)
                {
                    // A cancellation through this token ends the loop. Any other cancellation is
                    // swallowed, and the loop retries at once without a delay.
                    if (cancelToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    // Any other exception ends the client without retrying.
                    Stop();
                    End();
                    throw new RawDataReceiveException(
                        String.Format(ErrorMessage.WebSocket_OtherError, config.HostName),
                        e
                    );
                }
            }
        }

        /// <summary>
        /// Returns at once unless the state is Run, so repeated calls have no further effect.
        /// </summary>
        public void Stop()
        {
            //スレッド停止要求
            if (state != OperationState.Run)
            {
                return;
            }
            //キャンセルトークンを実行してConnectWebsocketを終了させる
            cancellationTokenSource.Cancel();
            // Blocks until the processing thread has handled its queued messages and exited.
            packetDataProcessThread.Stop();

            state = OperationState.Stop;

            // The disconnect is reported only while connected; during reconnecting the loss was
            // already reported.
            if (connectState == ConnectState.Connected)
            {
                connectState = ConnectState.DisConnect;
                client.ControlConnect(false, config.HostIndex);
                Client.Logger.Info($"{config.HostName},Disconnected");
            }
        }

        /// <summary>
        /// Calls Stop first, so it also works on a running client; Dispose on the thread then calls
        /// Stop again, which returns at once.
        /// </summary>
        public void End()
        {
            Stop();
            packetDataProcessThread.Dispose();
        }
    }
}
