/*
 * Thin HTTP helpers over HttpClient with Newtonsoft JSON. Post wraps PostAsync and blocks for its
 * result, while GetText and GetStringBulkAsync wrap GetTextAsync. Each async call creates its own
 * client with the given timeout, logs the URI and payloads through Logger, and records start,
 * success or failure as RumLogData. Any exception is turned into a failed ApiResult instead of
 * being thrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using implement.Log;
using implement.Rum;
using Newtonsoft.Json;

namespace implement.Networking
{
    public static class Api
    {
        /// <summary>
        /// Blocks the calling thread on the async request through Task.Result. It returns false on
        /// any failure, including a URL that is null or empty.
        /// </summary>
        public static bool Post<TRequest, TResponse>(this TRequest request, string url, float timeoutSec, out TResponse response)
            where TRequest : ApiRequest where TResponse : ApiResponse
        {
            response = null;
            if (string.IsNullOrEmpty(url))
            {
                Logger.LogError("url null or empty!");
                new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Failed, Rum.LogLevel.ERROR)
                    .AddMessage("url null or empty!")
                    .Append();
                return false;
            }

            var task = request.PostAsync<TRequest, TResponse>(url, timeoutSec);
            // A failed ApiResult carries a null Result, so response is null whenever false is
            // returned.
            response = task.Result.Result;
            return task.Result.Succeeded;
        }

        private static async Task<ApiResult<TResponse>> PostAsync<TRequest, TResponse>(this TRequest request, string url, float timeoutSec)
            where TRequest : ApiRequest where TResponse : ApiResponse
        {
            if (string.IsNullOrEmpty(url))
            {
                Logger.LogError("url null or empty!");
                new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Failed, Rum.LogLevel.ERROR)
                    .AddMessage("url null or empty!")
                    .Append();
                return ApiResult<TResponse>.Failure();
            }

            // The base URL and the request Path are joined as plain strings with no separator
            // added, so the slash must come from one of them.
            var uri = url + request.Path;
            if (string.IsNullOrEmpty(uri))
            {
                Logger.LogError("uri null or empty!");
                new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Failed, Rum.LogLevel.ERROR)
                    .AddMessage("uri null or empty!")
                    .Append();
                return ApiResult<TResponse>.Failure();
            }

            try
            {
                var handler = new HttpClientHandler();

                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(timeoutSec);

                    var body = JsonConvert.SerializeObject(request, Formatting.None);

                    var content = new StringContent(body, Encoding.UTF8, "application/json");
                    // Request and response bodies go to the log at INFO level, so they appear only
                    // when the minimum level is INFO.
                    Logger.Log(uri);
                    Logger.Log(body);

                    new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Start, Rum.LogLevel.INFO)
                        .AddProperty("Uri", uri)
                        .AddObject(request)
                        .Append();
                    var response = await client.PostAsync(uri, content);

                    // Non-success status codes return here, so EnsureSuccessStatusCode below never
                    // throws for them.
                    if (response.IsSuccessStatusCode == false)
                    {
                        Logger.Log(response.StatusCode.ToString());
                        new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Failed, Rum.LogLevel.ERROR)
                            .AddProperty("Uri", uri)
                            .AddProperty("ErrorCode", response.StatusCode.ToString())
                            .Append();

                        return ApiResult<TResponse>.Failure();
                    }

                    response.EnsureSuccessStatusCode();

                    var jsonData = await response.Content.ReadAsStringAsync();
                    Logger.Log(jsonData);

                    // A body that deserializes to null is still reported as success, with a null
                    // Result.
                    var result = JsonConvert.DeserializeObject<TResponse>(jsonData);
                    new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Succeeded, Rum.LogLevel.INFO)
                        .AddProperty("Uri", uri)
                        .AddObject(result)
                        .Append();

                    return ApiResult<TResponse>.Success(result);
                }
            }
            catch (Exception e)
            {
                // Timeouts, connection errors and JSON parse errors all end here and produce a
                // failure.
                Logger.LogException(e);
                new Rum.RumLogData("POST", request.ToString_Short(), Rum.EventState.Failed, Rum.LogLevel.EXCEPTION)
                    .AddException(e)
                    .Append();
            }

            return ApiResult<TResponse>.Failure();
        }

        /// <summary>
        /// Blocks on GetTextAsync and returns an empty string when the request fails.
        /// </summary>
        public static string GetText(string uri, float timeoutSec)
        {
            var task = GetTextAsync(uri, timeoutSec);
            if (task.Result.Succeeded == false)
                return string.Empty;

            return task.Result.Result;
        }

        /// <summary>
        /// Tracks one request for GetStringBulkAsync. IsDone flips only after GetTextAsync
        /// completes, and IsSucceeded also requires non-blank text.
        /// </summary>
        private class GetTextResult
        {
            public bool IsDone;
            public ApiResult<string> Result;

            public bool IsSucceeded
            {
                get
                {
                    if (IsDone == false || Result == null || Result.Succeeded == false
                                       || string.IsNullOrWhiteSpace(Result.Result))
                        return false;

                    return true;
                }
            }

            public async Task GetAsync(string url, float timeoutSec)
            {
                Result = await GetTextAsync(url, timeoutSec);
                IsDone = true;
            }
        }

        /// <summary>
        /// Starts one GET per URL without awaiting them, then polls every 100 ms. It returns the
        /// text of the first URL in list order that finished with non-blank text: if B succeeds at
        /// 300 ms while A is still pending, B's text is returned. Once all have finished without
        /// such text, it returns the first URL's result, which is null if that request failed.
        /// </summary>
        public static async Task<string> GetStringBulkAsync(string[] urls, float timeoutSec)
        {
            var results = new List<GetTextResult>();
            foreach (var url in urls)
            {
                var result = new GetTextResult();
                results.Add(result);
                result.GetAsync(url, timeoutSec);
            }

            while (true)
            {
                await Task.Delay(100);

                var isAllDone = true;
                foreach (var result in results)
                {
                    if (result.IsSucceeded)
                        return result.Result.Result;

                    if (result.IsDone == false)
                        isAllDone = false;
                }

                if (isAllDone) break;
            }

            return results[0].Result.Result;
        }

        /// <summary>
        /// Any non-2xx status makes EnsureSuccessStatusCode throw, which is caught and returned as
        /// a failure. On success the body is also recorded in RumLogData, cut to its size limit.
        /// </summary>
        private static async Task<ApiResult<string>> GetTextAsync(string uri, float timeoutSec)
        {
            if (string.IsNullOrEmpty(uri))
            {
                Logger.LogError("url null or empty!");
                new Rum.RumLogData("GET", "GetTextAsync", Rum.EventState.Failed, Rum.LogLevel.ERROR)
                    .AddMessage("url null or empty!")
                    .Append();
                return ApiResult<string>.Failure();
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(timeoutSec);

                    Logger.Log(uri);

                    new Rum.RumLogData("GET", "GetTextAsync", Rum.EventState.Start, Rum.LogLevel.INFO)
                        .AddProperty("Uri", uri)
                        .Append();
                    var response = await client.GetAsync(uri);

                    response.EnsureSuccessStatusCode();

                    var jsonData = await response.Content.ReadAsStringAsync();
                    new Rum.RumLogData("GET", "GetTextAsync", Rum.EventState.Succeeded, Rum.LogLevel.INFO)
                        .AddProperty("Uri", uri)
                        .AddMessage(jsonData)
                        .Append();

                    return ApiResult<string>.Success(jsonData);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                new Rum.RumLogData("GET", "GetTextAsync", Rum.EventState.Failed, Rum.LogLevel.EXCEPTION)
                    .AddException(e)
                    .Append();
            }

            return ApiResult<string>.Failure();
        }
        
        /// <summary>
        /// Failure hands out one cached instance per T; this sharing works because both fields are
        /// readonly.
        /// </summary>
        private class ApiResult<T> where T : class
        {
            public readonly bool Succeeded;
            public readonly T Result;

            private ApiResult(bool succeeded, T result)
            {
                this.Succeeded = succeeded;
                this.Result = result;
            }

            private static ApiResult<T> _failure = new ApiResult<T>(succeeded: false, result: default);

            public static ApiResult<T> Success(T success) => new ApiResult<T>(succeeded: true, success);
            public static ApiResult<T> Failure() => ApiResult<T>._failure;
        }
    }
}
