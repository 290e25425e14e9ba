/*
 * Reads the XML configuration into per-server settings with get-only properties. ReadConfigFile
 * loads the file with DTDs ignored and no resolver, finds the first libSspClient element, and
 * walks its Server children in order, validating each attribute and turning the second-based
 * values into TimeSpans. Each Server becomes one ConfigElement whose HostIndex is its zero-based
 * position, so list index and HostIndex agree. A missing, non-numeric or out-of-range value stops
 * the read with an exception that names the server index and the attribute. The finished list is
 * then checked as a whole for an empty or all-zero-port result and for more than MAX_CONNECTION
 * servers.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;


namespace Obvimex.RawDataReceiveClient
{
    /// <summary>
    /// Holds one server's settings exactly as passed in. The values are checked by ConfigModel, not
    /// here, so an element constructed directly can carry any values.
    /// </summary>
    public class ConfigElement
    {
        // コンストラクタ
        public ConfigElement(int hostIndex, int portNo, String ipAddress, String hostName, TimeSpan reconnectInterval, TimeSpan reconnectTimeout, TimeSpan keepAliveInterval, String webApiUri, String webApiKey)
        {
            this.HostIndex = hostIndex;
            this.PortNo = portNo;
            this.IPAddress = ipAddress;
            this.HostName = hostName;
            this.ReconnectInterval = reconnectInterval;
            this.ReconnectTimeout = reconnectTimeout;
            this.KeepAliveInterval = keepAliveInterval;
            this.WebApiUri = webApiUri;
            this.WebApiKey = webApiKey;
        }

        /**
        * 以下はプロパティ
        */
        // サーバ番号　0~n
        public int HostIndex { get; }

        // ポート番号
        public int PortNo { get; }

        // サーバのＩＰアドレス
        public String IPAddress { get; }

        // サーバに登録されているホスト名
        public String HostName { get; }

        // 再接続を試みる間隔（設定単位：秒）　1以上86400以下（24h）
        public TimeSpan ReconnectInterval { get; }

        // 再接続をあきらめるまでの時間（設定単位：秒）　1以上86400以下（24h）
        public TimeSpan ReconnectTimeout { get; }

        // WebSocket Keepalive Ping　送信間隔（設定単位：秒）　5以上300以下
        public TimeSpan KeepAliveInterval { get; }

        // WebAPI URI
        public string WebApiUri { get; }

        // WebAPI APIKey
        public string WebApiKey { get; }
    }

    /// <summary>
    /// Owns the list filled by ReadConfigFile; callers read it through ConfigList or
    /// GetConfigElement after a successful read.
    /// </summary>
    public class ConfigModel
    {
        /**
        * リストを取得する
        */
        public ConfigElement GetConfigElement(int hostIndex)
        {
            // Indexes ConfigList directly, so an index outside the list throws
            // ArgumentOutOfRangeException rather than returning null.
            var hostConfig = ConfigList[hostIndex];
            return hostConfig;
        }



        private readonly List<ConfigElement> _configList = new List<ConfigElement>();

        /**
         * config.xmlの読み込みを行う
        */
        public ConfigModel()
        {
        }
        /// <summary>
        /// Checks the attributes of each server in a fixed order (Port, IP, Name,
        /// ReconnectInterval, ReconnectTimeout, KeepAliveInterval, ConnectWebAPI) and throws at the
        /// first problem, so a file with several errors reports only the first one.
        /// </summary>
        public void ReadConfigFile(String configXmlFilePath)
        {
            // A reused model never keeps servers from an earlier read. If this read throws
            // partway, the list holds the servers parsed before the failure.
            ConfigList.Clear();

            XPathDocument document;
            // DTDs are skipped and no external resources are resolved while the file loads.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(configXmlFilePath, readerSettings))
            {
                // The whole file is loaded into the XPathDocument before the reader is disposed,
                // so the later queries do not touch the file.
                document = new XPathDocument(reader);
            }
            //root要素がlibSspClientタグ
            XPathNavigator navigator = document.CreateNavigator().SelectSingleNode(SettingConst.Xpass_Root);
            if (null == navigator)
            {
                // No libSspClient element anywhere in the document; this throws the base
                // RawDataReceiveException, not a config subclass.
                throw new RawDataReceiveException(String.Format(ErrorMessage.ReadConfigError_NoSetting, configXmlFilePath));
            }
            //Serverタグ　フルパス：libSspClient(ルート要素)/Server
            XPathNodeIterator servers = navigator.Select(SettingConst.Xpass_Server);

            while (servers.MoveNext())
            {
                // CurrentPosition is one-based, so the first Server element gets HostIndex 0, and
                // that index appears in every error message.
                var hostIndex = servers.CurrentPosition - 1;
                //portのチェック
                XPathNavigator port = servers.Current.SelectSingleNode(SettingConst.Xpass_Port);
                var portNumber = -1;
                if (null == port)
                {
                    throw new InvalidConfigExcption(String.Format(ErrorMessage.ReadConfigError_NoItem, hostIndex, SettingConst.Xpass_Port));
                }
                else
                {
                    try
                    {
                        // ValueAsInt throws on text that is not an integer, such as "80a", and
                        // that is reported as an invalid configuration.
                        portNumber = port.ValueAsInt;
                    }
                    catch (Exception)
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_PortValue,
                                hostIndex,
                                port.Name,
                                port.Value
                        ));
                    }
                    //portは1024～65000まで使える
                    if ((RawDataReceiveConst.RANGE_OVER_PORTNO_MIN > portNumber || RawDataReceiveConst.RANGE_OVER_PORTNO_MAX < portNumber))
                    {
                        // Ports outside 1024..65000, such as 80 or 65001, throw
                        // ConfigInvalidRangeException with the same message that a non-numeric
                        // port gets.
                        throw new ConfigInvalidRangeException(String.Format(
                                    ErrorMessage.ReadConfigError_PortValue,
                                    hostIndex, port.Name, port.Value
                            ));
                    }
                }

                //ipaddress
                XPathNavigator ipAddress = servers.Current.SelectSingleNode(SettingConst.Xpass_Ip);
                String ipAddressStr;
                // Text made only of whitespace counts as missing. The address text is not checked
                // any further here.
                if (null == ipAddress || string.IsNullOrWhiteSpace(ipAddress.Value) || ipAddress.Value == "")
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_Ip
                    ));
                }

                ipAddressStr = ipAddress.Value;

                XPathNavigator name = servers.Current.SelectSingleNode(SettingConst.Xpass_Name);
                String nameStr;
                if (null == name || string.IsNullOrWhiteSpace(name.Value))
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_Name
                    ));
                }

                //ファイル名として使えない文字が含まれていないかチェックする
                if (Regex.IsMatch(name.Value, "[\\\\/:*?\"<>\\|]"))
                {
                    // Rejects names that contain any of \ / : * ? " < > |, such as "dev:1" or
                    // "a/b"; letters, digits, spaces and dots pass.
                    throw new InvalidConfigExcption(String.Format(
                        ErrorMessage.ReadConfigError_ContainsSpecialChars,
                        hostIndex,
                        SettingConst.Xpass_Name
                    ));
                }

                nameStr = name.Value;



                //reconnectIntervalのチェック
                XPathNavigator reconnectInterval = servers.Current.SelectSingleNode(SettingConst.Xpass_ReconnectInterval);
                var reconnectIntervalInt = 0;
                if (null == reconnectInterval || reconnectInterval.Value == "")
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_ReconnectInterval
                    ));
                }
                else
                {
                    try
                    {
                        reconnectIntervalInt = reconnectInterval.ValueAsInt;
                    }
                    catch (Exception)
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_ReconnectIntervalValue,
                                hostIndex,
                                reconnectInterval.Name,
                                reconnectInterval.Value
                        ));
                    }
                    //reconnectIntervalは1~86400秒まで使える
                    if ((RawDataReceiveConst.RANGE_OVER_RECONNECTINTERVAL_MIN > reconnectIntervalInt || RawDataReceiveConst.RANGE_OVER_RECONNECTINTERVAL_MAX < reconnectIntervalInt))
                    {
                        // Values outside 1..86400, such as 0, throw InvalidConfigExcption rather
                        // than the range exception used for Port and KeepAliveInterval.
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_ReconnectIntervalValue,
                                hostIndex,
                                reconnectInterval.Name,
                                reconnectInterval.Value
                        ));
                    }
                }
                // Reads the value again instead of reusing reconnectIntervalInt; after validation
                // both give the same number. 30 becomes a 30-second TimeSpan and 86400 a full day.
                var reconnectIntervalTimeSpan = new TimeSpan(0, 0, reconnectInterval.ValueAsInt);



                //reconnectTimeoutのチェック
                XPathNavigator reconnectTimeout = servers.Current.SelectSingleNode(SettingConst.Xpass_ReconnectTimeout);
                var reconnectTimeoutInt = 0;
                if (null == reconnectTimeout || reconnectTimeout.Value == "")
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_ReconnectTimeout
                    ));
                }
                else
                {
                    try
                    {
                        reconnectTimeoutInt = reconnectTimeout.ValueAsInt;
                    }
                    catch (Exception)
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_ReconnectTimeoutValue,
                                hostIndex,
                                reconnectTimeout.Name,
                                reconnectTimeout.Value
                        ));
                    }

                    //reconnectTimeoutIntervalは1~86400秒まで使える
                    if (RawDataReceiveConst.RANGE_OVER_RECONNECTTIMEOUT_MIN > reconnectTimeoutInt || RawDataReceiveConst.RANGE_OVER_RECONNECTTIMEOUT_MAX < reconnectTimeoutInt)
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_ReconnectTimeoutValue,
                                hostIndex,
                                reconnectTimeout.Name,
                                reconnectTimeout.Value
                        ));
                    }
                }
                // Same seconds-to-TimeSpan conversion; the result is later compared with the time
                // elapsed since a connection was lost.
                var reconnectTimeoutTimeSpan = new TimeSpan(0, 0, reconnectTimeout.ValueAsInt);




                //keepAliveのチェック
                XPathNavigator keepAliveInterval = servers.Current.SelectSingleNode(SettingConst.Xpass_KeepAliveInterval);
                var keepAliveIntervalInt = 0;
                if (null == keepAliveInterval || keepAliveInterval.Value == "")
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_KeepAliveInterval
                    ));
                }
                else
                {
                    try
                    {
                        keepAliveIntervalInt = keepAliveInterval.ValueAsInt;
                    }
                    catch (Exception)
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_KeepAliveValue,
                                hostIndex,
                                keepAliveInterval.Name,
                                keepAliveInterval.Value
                        ));
                    }

                    //keepAliveIntervalは5～300秒まで使える
                    if ((RawDataReceiveConst.RANGE_OVER_KEEPALIVEINTERVAL_MIN > keepAliveIntervalInt || RawDataReceiveConst.RANGE_OVER_KEEPALIVEINTERVAL_MAX < keepAliveIntervalInt))
                    {
                        // The keepalive must be 5..300 seconds, so 4 or 301 throws
                        // ConfigInvalidRangeException.
                        throw new ConfigInvalidRangeException(String.Format(
                                ErrorMessage.ReadConfigError_KeepAliveValue,
                                hostIndex,
                                keepAliveInterval.Name,
                                keepAliveInterval.Value
                        ));
                    }
                }
                // Passed later to ClientWebSocket.Options.KeepAliveInterval before each connect.
                var keepAliveIntervalTimeSpan = new TimeSpan(0, 0, keepAliveInterval.ValueAsInt);




                //ConnectWebAPIのチェック
                XPathNodeIterator connectWebAPI = servers.Current.Select(SettingConst.Xpass_ConnectWebAPI);
                // Each ConnectWebAPI child must carry non-blank URI and APIKey attributes. When
                // there are several, all are validated, but each one overwrites the values of the
                // one before, so the last one is kept.
                String webAPIUriStr = string.Empty;
                String apiKeyStr = string.Empty;
                while (connectWebAPI.MoveNext())
                {
                    //@URIのチェック
                    XPathNavigator uri = connectWebAPI.Current.SelectSingleNode(SettingConst.Xpass_URI);
                    if (null == uri || string.IsNullOrWhiteSpace(uri.Value))
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_NoItem,
                                hostIndex,
                                connectWebAPI.Current.Name + " " + SettingConst.Xpass_URI
                        ));
                    }

                    webAPIUriStr = uri.Value;

                    XPathNavigator api = connectWebAPI.Current.SelectSingleNode(SettingConst.Xpass_APIKey);
                    if (null == api || string.IsNullOrWhiteSpace(api.Value))
                    {
                        throw new InvalidConfigExcption(String.Format(
                                ErrorMessage.ReadConfigError_NoItem,
                                hostIndex,
                                connectWebAPI.Current.Name + " " + SettingConst.Xpass_APIKey
                        ));
                    }

                    apiKeyStr = api.Value;
                }

                // Checked after the loop, so a Server with no ConnectWebAPI child is rejected.
                if (connectWebAPI.Count == 0)
                {
                    throw new InvalidConfigExcption(String.Format(
                            ErrorMessage.ReadConfigError_NoItem,
                            hostIndex,
                            SettingConst.Xpass_ConnectWebAPI
                    ));
                }


                //設定情報を代入する
                ConfigElement configElement = new ConfigElement(hostIndex,
                                                                portNumber,
                                                                ipAddressStr,
                                                                nameStr,
                                                                reconnectIntervalTimeSpan,
                                                                reconnectTimeoutTimeSpan,
                                                                keepAliveIntervalTimeSpan,
                                                                webAPIUriStr,
                                                                apiKeyStr);
                // Added in document order, which keeps list position equal to HostIndex.
                ConfigList.Add(configElement);
            }

            //ポート番号がすべてInvalidならNG
            if (ConfigList.Count() == ConfigList.Where(x => x.PortNo == 0).Count())
            {
                // Thrown when every element has port 0. This includes a root with no Server
                // elements, because an empty list gives 0 == 0.
                throw new InvalidConfigExcption(String.Format(ErrorMessage.ReadConfigError_AllSettingInvalidity, configXmlFilePath));
            }

            //接続数が最大接続数を超えていたらNG
            if (RawDataReceiveConst.MAX_CONNECTION < ConfigList.Count())
            {
                // Applied only after all servers have parsed, so six valid Server elements give
                // "Too many server elements:6 max:5".
                throw new InvalidConfigExcption(
                        String.Format(
                            ErrorMessage.ReadConfigError_TooManyPort,
                            ConfigList.Count(),
                            RawDataReceiveConst.MAX_CONNECTION
                        )
                );

            }
        }

        /// <summary>
        /// Returns the internal list itself, so callers can add or remove entries.
        /// </summary>
        public List<ConfigElement> ConfigList => _configList;
    }
}
