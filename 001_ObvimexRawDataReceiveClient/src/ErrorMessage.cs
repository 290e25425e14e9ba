/*
 * Holds the composite-format message texts used in the exceptions. In the config messages, {0} is
 * the zero-based server index, {1} the attribute or element name and {2} the raw text. The ranges
 * written into them repeat the limits in RawDataReceiveConst, so both must change together. The
 * WebSocket messages take the server's host name.
 */
using System;

namespace Obvimex.RawDataReceiveClient
{
    public static class ErrorMessage
    {
        //設定値取得時のエラー
        public const string ReadConfigError_NoSetting = "Invalid Config file : {0}";
        public const string ReadConfigError_NoItem = "{0} server element doesn't have {1} attribute";
        public const string ReadConfigError_ContainsSpecialChars = "{0} server element {1} contains special characters";
        /// <summary>
        /// Also used when the port is not a number, so the range wording appears for either
        /// failure.
        /// </summary>
        public const string ReadConfigError_PortValue = "{0} server element {1} is out of range(1024 to 65000) : {2}";
        public const string ReadConfigError_ReconnectIntervalValue = "{0} server element {1} is out of range(1 to 86400) : {2}";
        public const string ReadConfigError_ReconnectTimeoutValue = "{0} server element {1} is out of range(1 to 86400) : {2}";
        public const string ReadConfigError_KeepAliveValue = "{0} server element {1} is out of range(5 to 300) : {2}";
        public const string ReadConfigError_AllSettingInvalidity = "No valid server elements : {0}";
        public const string ReadConfigError_TooManyPort = "Too many server elements:{0} max:{1}";

        //ネット系エラー
        public const string WebSocket_ConnectingError = "{0} : WebSocket reconnection timeout.";
        public const string WebSocket_OtherError = "{0} : Exception except WebSocketException occurred.";
        public const string WebAPI_CaptureStartError = "Capture Start API execution failed.";
        public const string WebAPI_CaptureStopError = "Capture Stop API execution failed.";
    }

}
