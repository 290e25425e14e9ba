/*
 * Shared enums and constants for packet decoding and for configuration limits. A packet header is
 * 1 + 1 + 4 = 6 bytes. One measurement is TIMETAG_DATA_SIZE + NUMBER_OF_CHANNELS ×
 * CHANNEL_BYTE_SIZE = 8 + 8 × 2 = 24 bytes, or 16 without the tag. The decoder uses these sizes
 * together, so they must stay consistent. The range limits are also written out in the
 * ErrorMessage texts.
 */
namespace Obvimex.RawDataReceiveClient
{
    /// <summary>
    /// Whether the processing thread is inside a capture.
    /// </summary>
    public enum RawDataReceiveState
    {
        Receiving = 0,
        Waiting = 1
    }

    /// <summary>
    /// Lifecycle of receivers and processing threads; Init holds until the first Start.
    /// </summary>
    public enum OperationState
    {
        Init = 0,
        Stop = 1,
        Run = 2
    }

    /// <summary>
    /// Packet IDs are compared with the first byte of each message, so they must fit in 0..255.
    /// </summary>
    public static class RawDataReceiveConst
    {
        // チャネル数
        public const int NUMBER_OF_CHANNELS = 8;

        //パケットヘッダーのサイズ
        public const int PACKETDATA_SIZE_HEADER = 1;
        //パケット予約領域のサイズ
        public const int PACKETDATA_SIZE_RESERVE = 1; 
        //Payload長のサイズ
        public const int PACKETDATA_SIZE_PAYLOADLENGTH = 4; 

        //キャプチャ開始のPacketID
        public const int CAPTURE_START_PACKET = 128;

        //キャプチャ終了のPacketID
        public const int CAPTURE_STOP_PACKET = 129;

        //計測生データPacketID
        public const int RAW_MAIN_PACKET = 2;

        //計測１回で送られてくるデータサイズ（タイムタグ付き）
        public const int EPOCK_DATA_SIZE = 24;

        //計測１回で送られてくるデータサイズ（タイムタグ無し）
        public const int NO_TIMETAG_EPOCK_DATA_SIZE = 16;

        //タイムタグのデータサイズ
        public const int TIMETAG_DATA_SIZE = 8;

        //１チャネルのデータサイズ
        public const int CHANNEL_BYTE_SIZE = 2;

        //最大接続数=5
        public const int MAX_CONNECTION = 5;

        //設定値取得時のエラー値取得用
        //ポートレンジ下限値
        public const int RANGE_OVER_PORTNO_MIN = 1024;
        //ポートレンジ上限値
        public const int RANGE_OVER_PORTNO_MAX = 65000;

        //再接続間隔下限値
        public const int RANGE_OVER_RECONNECTINTERVAL_MIN = 1;
        //再接続間隔上限値
        public const int RANGE_OVER_RECONNECTINTERVAL_MAX = 86400;

        //再接続タイムアウト下限値
        public const int RANGE_OVER_RECONNECTTIMEOUT_MIN = 1;
        //再接続タイムアウト上限値
        public const int RANGE_OVER_RECONNECTTIMEOUT_MAX = 86400;

        //WebSocket Keepalive Ping　送信間隔下限値
        public const int RANGE_OVER_KEEPALIVEINTERVAL_MIN = 5;
        //WebSocket Keepalive Ping　送信間隔上限値
        public const int RANGE_OVER_KEEPALIVEINTERVAL_MAX = 300;

    }
}
