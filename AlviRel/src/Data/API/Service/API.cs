/*
 * Base class for the shop API clients. It keeps the signed-in email and access token in the
 * Xamarin.Forms application properties and offers form-encoded POST helpers. SendPostRequestAsync
 * returns the response body as text, reads it even from HTTP error responses, and logs the user
 * out when the server reports an invalid token. SendPostDownloadRequestAsync streams a response
 * into a temporary file. Get, Put and GetKeysFromShopApi use the text helper against key-value
 * store endpoints and send the stored token. Failures mostly become null rather than exceptions,
 * so callers must check results.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Specialized;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using AlviRel.Helpers;
using System.IO;
using System.Text;
using AlviRel.Model;
using Newtonsoft.Json;
using System.Net.Http;

namespace AlviRel.Data.API.Service
{
    public abstract class API
    {
        protected const string ApiString = "https://shop.example/app-api/";

        /// <summary>
        /// Returns null when the key is missing or holds a non-string value. Assigning null removes
        /// the key instead of storing null.
        /// </summary>
        public static String UserEmail
        {
            get
            {
                object obj;
                if (!Application.Current.Properties.TryGetValue("ShopApiUserEmail", out obj))
                    return null;
                else
                    return obj as String;
            }
            protected set
            {
                if (value == null)
                {
                    Application.Current.Properties.Remove("ShopApiUserEmail");
                    return;
                }
                Application.Current.Properties["ShopApiUserEmail"] = value;
            }
        }

        /// <summary>
        /// Same storage rules as UserEmail. Subclasses read it to send the token with each request.
        /// </summary>
        static protected String AccessToken
        {
            get
            {
                object obj;
                if (!Application.Current.Properties.TryGetValue("ShopApiToken", out obj))
                    return null;
                else
                    return obj as String;
            }
            set
            {
                if (value == null)
                {
                    Application.Current.Properties.Remove("ShopApiToken");
                    return;
                }
                Application.Current.Properties["ShopApiToken"] = value;
            }
        }

        /// <summary>
        /// Only checks that a token is stored. Whether the server still accepts it is only learned
        /// when a request returns "invalid token".
        /// </summary>
        public static bool IsAuthorized => AccessToken != null;

        #region Requests
        /// <summary>
        /// Returns the body text, "" for an empty body, or null when the request failed without a
        /// readable response. Exceptions are not propagated, even on network failure.
        /// </summary>
        protected async Task<string> SendPostRequestAsync(string methodName, NameValueCollection requestParams)
        {
            String responseFromServer = null;

            try
            {
                using (var webClient = new GZipWebClient())
                {

                    webClient.Headers.Add(HttpRequestHeader.ContentType,
                    "application/x-www-form-urlencoded");

                    // The method name is appended to the base address, so "login" posts to the
                    // login endpoint.
                    var results = await webClient.UploadValuesTaskAsync(new System.Uri(ApiString + methodName), "POST", requestParams);
                    if(results != null)
                    {
                        if (results.Length == 0)
                            return "";
                        responseFromServer = Encoding.UTF8.GetString(results);
                    }
                }
            }
            catch (Exception ex)
            {
                // HTTP error statuses arrive as a WebException carrying the response. Its body is
                // read so that server error JSON still reaches the caller.
                if (ex is WebException webEx && webEx.Response != null)
                {
                    using (var response = webEx.Response.GetResponseStream())
                    using (var reader = new StreamReader(response, Encoding.UTF8))
                    {
                        responseFromServer = reader.ReadToEnd();
                    }
                    webEx.Response.Dispose();
                }

            }

            try
            {
                // Only bodies that start with "{" are checked. A status of "error" with the reason
                // "invalid token" triggers Logout, which clears the credentials and raises
                // LoginChanged. The body is returned regardless, and parse errors are ignored.
                if (responseFromServer?.StartsWith("{") == true)
                {
                    var jObj = Newtonsoft.Json.Linq.JObject.Parse(responseFromServer);
                    if (jObj.Value<String>("status") != null)
                    {
                        var curStatus = jObj.Value<String>("status");
                        if (curStatus.Equals("error"))
                        {
                            var curReason = jObj.Value<String>("reason");
                            if (curReason?.Equals("invalid token") == true)
                            {
                                LoginService.Instance.Logout();
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            return responseFromServer;
        }

        /// <summary>
        /// Returns the path of the fully downloaded temp file, or null after cancellation or any
        /// error, in which case the file is deleted. Exceptions are swallowed.
        /// </summary>
        protected async Task<String> SendPostDownloadRequestAsync(string methodName, NameValueCollection requestParams, CancellationToken cancellationToken = default, IProgress<double> progress = null)
        {
            String result = null;
            // GetTempFileName already creates an empty file, which is why the failure path has to
            // delete it.
            var filename = Path.GetTempFileName();
            bool success = false;
            try
            {

                var home = ApiString + methodName;

                using (var hc = new HttpClient())
                using (var request = new HttpRequestMessage(HttpMethod.Post, home))
                {
                    var postData = new List<KeyValuePair<string, string>>();
                    // The NameValueCollection indexer joins repeated values with commas, so a key
                    // with several values is sent as one field.
                    foreach (var key in requestParams.AllKeys)
                    {
                        postData.Add(new KeyValuePair<string, string>(key, requestParams[key]));
                    }
                    request.Content = new FormUrlEncodedContent(postData);
                    using (HttpResponseMessage response = await hc.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        response.EnsureSuccessStatusCode();
                        // An unknown length becomes 0, and progress is then not reported.
                        var totalLength = (int)(response.Content.Headers.ContentLength ?? 0);

                        using (Stream contentStream = await response.Content.ReadAsStreamAsync(), fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
                        {
                            var buffer = new byte[64 * 1024];
                            int totalRead = 0;
                            while (true)
                            {
                                var read = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken);
                                // Cancellation leaves success false, so the partial file is
                                // deleted below and null is returned.
                                if (cancellationToken.IsCancellationRequested)
                                    break;
                                if (read == 0)
                                {
                                    // Only a zero-byte read, meaning the end of the stream, marks
                                    // the download complete.
                                    success = true;
                                    break;
                                }
                                else
                                {
                                    totalRead += read;
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    if (progress != null && totalLength > 0)
                                        progress.Report((double)totalRead / (double)totalLength);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }
            if (success)
                result = filename;
            else
            {
                if (File.Exists(filename))
                    File.Delete(filename);
            }
            return result;
        }
        #endregion
        #region AlviRel - API-Methoden
        

        /// <summary>
        /// Returns the raw response text from the store-get endpoint without parsing it, or null
        /// when the request failed.
        /// </summary>
        protected async Task<String> Get(string key)
        {
            var requestParams = new NameValueCollection();
            requestParams["token"] = AccessToken;
            requestParams["key"] = key;

            var result = await SendPostRequestAsync("store-get", requestParams);
            try
            {
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null value is sent as an empty string. The JSON is deserialized into Response; a null
        /// or invalid body makes deserialization throw, and the method returns null.
        /// </summary>
        protected async Task<Model.Response> Put(String key, String value)
        {
            var requestParams = new NameValueCollection();
            requestParams["token"] = AccessToken;
            requestParams["key"] = key;
            requestParams["value"] = value ?? "";

            var result = await SendPostRequestAsync("store-put", requestParams);
            try
            {
                return JsonConvert.DeserializeObject<Model.Response>(result);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each key name in the store-list response is itself JSON and is deserialized into T. Keys
        /// that fail or yield null are skipped, and a failed request or list parse returns null.
        /// </summary>
        protected async Task<IEnumerable<T>> GetKeysFromShopApi<T>()
        {
            var requestParams = new NameValueCollection();
            requestParams["token"] = AccessToken;
            try
            {
                List<T> keys = new List<T>();
                var result = await SendPostRequestAsync("store-list", requestParams);
                var query = JsonConvert.DeserializeObject<Model.KeyListResponse>(result);
                foreach (var keyName in query.Keys)
                {
                    try
                    {
                        var key = JsonConvert.DeserializeObject<T>(keyName);
                        if (key != null)
                            keys.Add(key);
                    }
                    catch
                    {

                    }
                }
                return keys;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
