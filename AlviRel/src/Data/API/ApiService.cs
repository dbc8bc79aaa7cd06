/*
 * Exposes a lazily created shared ApiService and a WebClient subclass that saves each HTTP
 * response body to a temporary file. When WebClient fetches a response, the synchronous or
 * asynchronous override creates a temp file, copies the body into it through SetupWithResponse,
 * and completes a task with the file path. Callers await that task through WaitForResponseAsync. A
 * failed fetch deletes the temp file and faults the task instead.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace AlviRel.Data.API
{
    public class ApiService : Service.API
    {
        /// <summary>
        /// Lazy builds the instance on the first read of Instance and is thread-safe in its default
        /// mode.
        /// </summary>
        private static readonly Lazy<ApiService> _sharedShopApi = new Lazy<ApiService>(() =>
                             new ApiService());

        public static ApiService Instance { get { return _sharedShopApi.Value; } }
        public ApiService() { }

        public class DSFileResponseWebClient : WebClient
        {
            public string TempFile { get; set; }

            /// <summary>
            /// Created once per client instance; TrySetException leaves it untouched if it has
            /// already completed.
            /// </summary>
            private TaskCompletionSource<string> DownloadFinishedTcs { get; set; } = new TaskCompletionSource<string>();

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                TempFile = Path.GetTempFileName();
                try
                {
                    var res = base.GetWebResponse(request);
                    SetupWithResponse(res);
                    return res;
                }
                catch (Exception e)
                {
                    // Deletes the empty file GetTempFileName already created, then passes the
                    // error to both the awaiting task and WebClient's caller.
                    File.Delete(TempFile);
                    DownloadFinishedTcs.TrySetException(e);
                    throw;
                }
            }

            protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
            {
                TempFile = Path.GetTempFileName();
                try
                {
                    var res = base.GetWebResponse(request, result);
                    SetupWithResponse(res);
                    return res;
                }
                catch (Exception e)
                {
                    File.Delete(TempFile);
                    DownloadFinishedTcs.TrySetException(e);
                    throw;
                }
            }

            private void SetupWithResponse(WebResponse response)
            {
                // Non-HTTP responses skip the copy and complete the task with null.
                if (response is HttpWebResponse httpWebResponse)
                {
                    using(var responseStream = httpWebResponse.GetResponseStream())
                    {
                        using (var tempFileStream = new FileStream(TempFile, FileMode.Create))
                        {
                            responseStream.CopyTo(tempFileStream);
                        }
                    }

                    DownloadFinishedTcs.SetResult(TempFile);
                    return;
                }

                DownloadFinishedTcs.SetResult(null);
            }

            public Task<string> WaitForResponseAsync()
            {
                return DownloadFinishedTcs.Task;
            }
        }
    }
}
