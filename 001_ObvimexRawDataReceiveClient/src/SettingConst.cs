/*
 * Names used to find configuration values and to build web API requests. The root XPath is
 * searched anywhere in the document. Server and ConnectWebAPI are child elements, and the entries
 * starting with @ are attributes read from those elements. The capture paths are appended directly
 * to each server's WebApiUri.
 */
namespace Obvimex.RawDataReceiveClient
{
	/// <summary>
	/// The paths are joined to WebApiUri with no separator check, so a URI ending in "/" produces a
	/// double slash.
	/// </summary>
	public static class WebAPIConst
	{
		//WebAPI計測開始
		public const string CaptureStart = "/capture/start";
		//WebAPI計測終了
		public const string CaptureStop = "/capture/stop";

		//WebAPIへHeaderパラメータ
		public const string HeaderParamAPIKey = "x-ssp-api-key";
	}

	/// <summary>
	/// XPath matches names case-sensitively, so an attribute written as "port" is reported as
	/// missing.
	/// </summary>
	public static class SettingConst
    {
        //RootXpath名
        public const string Xpass_Root = "descendant::libSspClient";

        //フルパス:libSspClient(ルート設定ファイル)/Serverタグ
        public const string Xpass_Server = "Server";

        //属性名@Port
        public const string Xpass_Port = "@Port";

        //属性名@IP
        public const string Xpass_Ip = "@IP";

        //属性名@Name
        public const string Xpass_Name = "@Name";

        //属性名@ReconnectInterval
        public const string Xpass_ReconnectInterval = "@ReconnectInterval";

        //属性名@ReconnectTimeout
        public const string Xpass_ReconnectTimeout = "@ReconnectTimeout";

        //属性名@KeepAliveInterval
        public const string Xpass_KeepAliveInterval = "@KeepAliveInterval";

        //フルパス:libSspClient(ルート設定ファイル)/Server/ConnectWebAPI
        public const string Xpass_ConnectWebAPI = "ConnectWebAPI";

        //属性名@URI
        public const string Xpass_URI = "@URI";

        //属性名@APIKey
        public const string Xpass_APIKey = "@APIKey";

    }
}
