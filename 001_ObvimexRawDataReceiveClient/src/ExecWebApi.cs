/*
 * Sends capture start and stop commands to a server's web API. Both public methods post an empty
 * JSON body to WebApiUri with the command path appended and carry the API key in a request header.
 * They report success only when the server answers 202 Accepted; any other status and any
 * exception give false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Net.Http.Headers;

namespace Obvimex.RawDataReceiveClient
{
    public static class ExecWebAPI
    {

        public static async Task<bool> RequestCaptureStart(ConfigElement config)
        {
            string request = "";
            var result = await ExecAPI(config.WebApiUri + WebAPIConst.CaptureStart, config.WebApiKey, request).ConfigureAwait(false);
            return result;
        }

        public static async Task<bool> RequestCaptureStop(ConfigElement config)
        {
            string request = "";
            var result = await ExecAPI(config.WebApiUri + WebAPIConst.CaptureStop, config.WebApiKey, request).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Serializes the time into a JSON object with a triggerTime member, with microsecond
        /// digits and a UTC offset, and writes it into req. The stream is rewound first because
        /// WriteObject leaves its position at the end, and reading from there would give an empty
        /// string.
        /// </summary>
        private static void SetRequestBody(ref string req, DateTime captureTime)
        {
            var captureStartOrStopTime = new CaptureStartOrStopTime();
            captureStartOrStopTime.triggerTime = captureTime.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffffzzzz");
            // JSON シリアル化（パフォーマンスを考えたらこの実装はNG）
            using (var ms = new MemoryStream())
            using (StreamReader sr = new StreamReader(ms))
            {
                var s = new DataContractJsonSerializer(typeof(CaptureStartOrStopTime));
                s.WriteObject(ms, captureStartOrStopTime);
                ms.Position = 0;
                req = sr.ReadToEnd();
            }
        }

        private static async Task<bool> ExecAPI(string connectURI, string apiKey, string req)
        {
            try
            {
                // A new HttpClient is created for each call and disposed by the using block.
                using (HttpClient httpclient = new HttpClient())
                {
                    HttpContent contentPost = new StringContent(req, Encoding.UTF8, "application/json");
                    contentPost.Headers.ContentType = new MediaTypeHeaderValue(@"application/json");
                    httpclient.DefaultRequestHeaders.Accept.Clear();
                    httpclient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(@"application/json"));
                    // The key travels in the custom header named by WebAPIConst.HeaderParamAPIKey.
                    httpclient.DefaultRequestHeaders.Add(WebAPIConst.HeaderParamAPIKey, apiKey);

                    HttpResponseMessage response = await httpclient.PostAsync(connectURI, contentPost).ConfigureAwait(false);
                    String responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Only 202 counts as success; a 200 or 204 answer still returns false.
                    if (response.StatusCode == HttpStatusCode.Accepted)
                    {
                        return true;
                    }

                    // A body that isn't 202 is parsed as JSON with an errors array. If it is not
                    // valid JSON, the parse throws and the catch below still gives false.
                    ErrorResponce errorResponse = new ErrorResponce();
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(responseString)))
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ErrorResponce));
                        ms.Position = 0;
                        errorResponse = (ErrorResponce)serializer.ReadObject(ms);
                    }

                    return false;
                }
            }
            catch
            {
                // Network failures, bad URIs and parse errors all end here, so callers cannot tell
                // them apart from a rejected request.
                return false;
            }
        }

    }

    /**
     * 以下 Webレスポンスオブジェクト
     */
    [DataContract]
    public class CaptureStartOrStopTime
    {
        [DataMember]
        public String triggerTime { get; set; }

    }

    [DataContract]
    public class ErrorResponce
    {

        /// <summary>
        /// Code and message of one entry in the errors array.
        /// </summary>
        public class prmErrors
        {
            public String code { get; set; }

            public String message { get; set; }
        }

        [DataMember]
        public List<prmErrors> errors { get; set; }
    }
}
