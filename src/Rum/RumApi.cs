/*
 * Sends a batch of log records to the upload service as one JSON PUT request and reads back a
 * response body with no fields. Request collects RumLogData items. PutRum, an extension on
 * Request, joins RumConfig.Url with a path field and sends the API key in a header. It returns
 * false after logging on any failure.
 */
using implement.Log;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace implement.Rum
{
    public static class RumApi
    {
        [Serializable]
        public class Request
        {
            public List<RumLogData> Data = new List<RumLogData>();

            public Request(params RumLogData[] datas)
            {
                Data.AddRange(datas);
            }

            public string ToString_Short() => "Rum";
            public Request AddRange(params RumLogData[] datas)
            {
                Data.AddRange(datas);
                return this;
            }
        }

        [Serializable]
        public class Response
        {
        }

        public static bool PutRum(this Request request, string apiKey, out Response response)
        {
            response = null;
            // Concatenating with null yields just the other part, so the check below fires only
            // when both parts are null or empty.
            string url = RumConfig.Url + RumStaticFields.Path;
            if (string.IsNullOrEmpty(url))
            {
                Logger.LogError("url null or empty!");
                return false;
            }
            try
            {
                WebRequest webRequest = WebRequest.Create(url);
                webRequest.Method = "PUT";
                webRequest.ContentType = "application/json";
                webRequest.Headers.Add("x-api-key", apiKey);
                // The timeout is in milliseconds, so the call waits up to 30 seconds.
                webRequest.Timeout = 30000;
                using (StreamWriter streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(request, Formatting.Indented));
                }
                // GetResponse throws for HTTP error statuses, so a non-success reply lands in the
                // catch and the method returns false.
                using (WebResponse webResponse = webRequest.GetResponse())
                {
                    using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        // Response has no members, so any JSON object body is accepted and its
                        // fields are dropped.
                        response = JsonConvert.DeserializeObject<Response>(streamReader.ReadToEnd());
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }
    }
}
