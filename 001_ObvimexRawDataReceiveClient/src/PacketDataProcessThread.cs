/*
 * Decodes received WebSocket messages on a dedicated background thread, so the receive loop is not
 * held up by parsing or callbacks. Producers add raw messages or command strings to a
 * BlockingCollection, and PacketDataProc takes them one at a time. It stops on the end command;
 * for byte arrays it parses a 6-byte header and dispatches on the packet ID. It tracks whether a
 * capture is in progress, so that start and end are reported to Client once each and raw data
 * outside a capture is dropped. Start creates a fresh queue and thread and Stop ends and joins the
 * thread, so the two can be repeated.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Obvimex.RawDataReceiveClient
{
	internal class PacketDataProcessThread
	{

		// コマンド：スレッドを終了する
		private const string CommandEnd = "END_THREAD";
		// コマンド：受信処理を停止する
		private const string StopReceiving = "STOP_RECEIVING";

		/// <summary>
		/// Setting the state takes _stateLock, so the state cannot change while Enqueue or
		/// EnQueueStopReceivingCommand holds the lock between checking it and adding.
		/// </summary>
		private volatile OperationState _state;
		private readonly object _stateLock = new object();
		private OperationState State
		{
			get { return _state; }
			set { lock (_stateLock) { _state = value; } }
		}

		/// <summary>
		/// Receiving from a capture start packet until a stop packet or stop command. Only the
		/// processing thread, and Stop after Join, change it.
		/// </summary>
		private RawDataReceiveState rawDataReceiveState = RawDataReceiveState.Waiting;


		// Configファイルのホストインデックス
		private int hostIndex;

		// 管理スレッドインスタンス
		// -コンストラクタ内で生成するため, readonly
		private readonly Client client = Client.Instance;

		// データ処理スレッド
		private Thread packetDataProcessThread;
		// データ処理スレッドに対するコマンドキュー
		private BlockingCollection<Object> packetQueue;

		// コンストラクタ
		public PacketDataProcessThread(int hostIndex)
		{
			this.hostIndex = hostIndex;

			// 初期値
			this._state = OperationState.Init;
			rawDataReceiveState = RawDataReceiveState.Waiting;
		}

		public void Start()
		{
			// 事前チェック
			if (State == OperationState.Run)
			{
				// すでに開始している
				return;
			}

			// データ処理スレッド
			if (packetQueue == null)
			{
				// A new queue for each run; Stop disposes it and sets it to null, which is what
				// lets Start run this block again.
				packetQueue = new BlockingCollection<Object>();
				// Set before the thread starts: after an earlier run State is Stop, and the loop
				// would exit at once if the thread started first.
				State = OperationState.Run;
				packetDataProcessThread = new Thread(PacketDataProc);
				// A background thread, so it does not keep the process alive.
				packetDataProcessThread.IsBackground = true;
				packetDataProcessThread.Start();
			}
		}

		public void Stop()
		{
			//スレッド停止要求
			if (State != OperationState.Run)
			{
				return;
			}

			// 受信データを破棄して処理スレッドを停止
			if (packetQueue != null)
			{
				// The end command is queued behind any pending messages, so those are still
				// processed before the thread exits.
				packetQueue.Add(CommandEnd);

				if (packetDataProcessThread != null)
				{

					// Waits for the thread to reach the end command, so the capture state is read
					// only after the thread is done with it.
					packetDataProcessThread.Join();
					if (rawDataReceiveState == RawDataReceiveState.Receiving)
					{
						// 計測終了
						rawDataReceiveState = RawDataReceiveState.Waiting;
						// A capture still open when Stop runs is closed here, because
						// PacketDataProc exits without reporting it.
						client.RawDataConnect(false, hostIndex);
					}
					packetDataProcessThread = null;
				}


				// データ処理スレッドキューを開放
				packetQueue.Dispose();
				// Setting it to null lets the next Start create a new queue and thread.
				packetQueue = null;
			}

		}

		//切断時に破棄せずデバイスから送られてきたキャプチャ終了処理を実施
		public void EnQueueStopReceivingCommand()
		{
			// Holding the lock keeps State at Run until the command has been added.
			lock (_stateLock)
			{
				//スレッド停止要求
				if (State != OperationState.Run)
				{
					return;
				}

				//キャプチャ終了電文を処理キューに追加
				packetQueue.Add(StopReceiving);
			}
		}

		public void Dispose()
		{
			Stop();
			GC.SuppressFinalize(this);
		}

		public void Enqueue(Byte[] packetData)
		{
			// 確認と追加の間にStopがキューを破棄しないようロックする
			lock (_stateLock)
			{
				// Stopされている場合はDoNothing
				if (State != OperationState.Run)
				{
					return;
				}

				packetQueue.Add(packetData);
			}
		}

		/// <summary>
		/// Consumer loop: TryTake with -1 waits with no timeout. Strings are treated as commands
		/// and anything else as a byte array; an unknown string is ignored.
		/// </summary>
		private void PacketDataProc()
		{
			// データ受信スレッド
			for (;;)
			{
				if (State == OperationState.Stop)
				{
					break;
				}
				// パケット受信待ち
				Object packetObject = null;
				packetQueue.TryTake(out packetObject, -1);
				if (null != packetObject)
				{
					String commandStr = packetObject as String;
					// スレッド終了Command
					if (null != commandStr)
					{
						if (CommandEnd == commandStr)
						{
							break;
						}
						else if (StopReceiving == commandStr)
						{
							// Ends a capture that a connection loss interrupted. No stop packet
							// arrived, so the end is reported here, and only if a capture was
							// open.
							if (rawDataReceiveState == RawDataReceiveState.Receiving)
							{
								// 計測終了
								rawDataReceiveState = RawDataReceiveState.Waiting;
								client.RawDataConnect(false, hostIndex);
							}
						}
					}
					// パケットデータ
					else
					{
						this.ReceivedPacketDataProc((Byte[])packetObject);
					}
				}

			}

			//スレッド終了時は受信処理をしていないので計測終了を送出しない
			State = OperationState.Stop;
		}

		/// <summary>
		/// Layout: byte 0 is the packet ID, byte 1 is reserved, bytes 2-5 hold the payload length
		/// as BitConverter reads it in machine byte order, then the payload follows. For a 54-byte
		/// message with length 48, the payload is bytes 6-53; bytes past the stated length are
		/// ignored.
		/// </summary>
		private void ReceivedPacketDataProc(Byte[] buffer)
		{
			var headIndex = 0;

			Byte[] packetHeader = new Byte[RawDataReceiveConst.PACKETDATA_SIZE_HEADER];
			Byte[] packetReserve = new Byte[RawDataReceiveConst.PACKETDATA_SIZE_RESERVE];
			Byte[] packetPayloadLength = new Byte[RawDataReceiveConst.PACKETDATA_SIZE_PAYLOADLENGTH];


			try
			{

				// ヘッダー情報（1bytes）
				Array.Copy(buffer, headIndex, packetHeader, 0, packetHeader.Length);
				headIndex += packetHeader.Length;

				// 予約情報（1bytes）
				Array.Copy(buffer, headIndex, packetReserve, 0, packetReserve.Length);
				headIndex += packetReserve.Length;

				// Payload長（4bytes）
				Array.Copy(buffer, headIndex, packetPayloadLength, 0, packetPayloadLength.Length);
				var payloadLength = BitConverter.ToInt32(packetPayloadLength, 0);
				headIndex += packetPayloadLength.Length;

				// A negative length, or one longer than the bytes after the header (for example
				// 100 in a 54-byte message), throws. A message shorter than 6 bytes already fails
				// in the copies above. Both end in the catch below.
				if (payloadLength < 0 || payloadLength > buffer.Length - headIndex)
				{
					throw new ArgumentOutOfRangeException(nameof(buffer), payloadLength, "Payload length does not match packet size.");
				}

				Byte[] payload = new Byte[payloadLength];
				Array.Copy(buffer, headIndex, payload, 0, payloadLength);



				//headerにより、分岐
				int realDataPacketCount;
				Int16[] realDataStockAry;
				switch (packetHeader[0])
				{
					case RawDataReceiveConst.CAPTURE_START_PACKET:
						// A repeated start while receiving is ignored, so RawDataConnect(true) is
						// raised once per capture.
						if (rawDataReceiveState == RawDataReceiveState.Receiving)
						{
							return;
						}
						rawDataReceiveState = RawDataReceiveState.Receiving;
						// 計測開始
						client.RawDataConnect(true, hostIndex);

						break;
					case RawDataReceiveConst.CAPTURE_STOP_PACKET:
						// A stop with no capture open is ignored, so the end is not reported
						// twice.
						if (rawDataReceiveState == RawDataReceiveState.Waiting)
						{
							return;
						}
						rawDataReceiveState = RawDataReceiveState.Waiting;
						// 計測終了
						client.RawDataConnect(false, hostIndex);
						break;
					case RawDataReceiveConst.RAW_MAIN_PACKET:
						// Raw data that arrives outside a capture is dropped.
						if (rawDataReceiveState == RawDataReceiveState.Waiting)
						{
							return;
						}
						//ローデータは1計測24byte（タイムタグ8byte + 8ch x 2byte）の羅列になっている。
						realDataPacketCount = payload.Length / RawDataReceiveConst.EPOCK_DATA_SIZE;

						// Each 24-byte measurement holds an 8-byte time tag and eight 2-byte
						// channels; the tag is skipped and the 16 channel bytes are copied. A
						// 48-byte payload gives 2 measurements and 16 values. Trailing bytes short
						// of a full measurement are dropped by the integer division.
						realDataStockAry = new Int16[realDataPacketCount * RawDataReceiveConst.NUMBER_OF_CHANNELS];
						for (int i1 = 0; i1 < realDataPacketCount; i1++)
						{
							// BlockCopy offsets are in bytes, so measurement i lands at byte i*16,
							// which is element i*8 of the Int16 array.
							Buffer.BlockCopy(
									payload,
									i1 * RawDataReceiveConst.EPOCK_DATA_SIZE + RawDataReceiveConst.TIMETAG_DATA_SIZE,
									realDataStockAry,
									i1 * RawDataReceiveConst.NO_TIMETAG_EPOCK_DATA_SIZE,
									RawDataReceiveConst.NO_TIMETAG_EPOCK_DATA_SIZE
							);
						}

						// コールバック
						client.RawDataReceived(realDataStockAry, hostIndex);

						break;
				}

			}
			catch (SystemException e)
			{
				// SystemException types are written to the console and the message is skipped; the
				// thread goes on with the next item.
				Console.Write(e);
			}


		}



	}
}
