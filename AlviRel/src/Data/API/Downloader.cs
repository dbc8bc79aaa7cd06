/*
 * Downloads files into a temporary folder under the documents directory and unpacks zip files from
 * there. StartDownloadFromApiAsync posts a download token and streams the response to disk with
 * HttpClient. StartDownloadFromServerFileAsync fetches a custom-scheme link through a WebClient
 * and reads product details from the response headers while the download runs. UnzipAsync extracts
 * entries with allowed extensions under hashed names and then deletes the archive it was given.
 * All three share the cancellation token and the free-space figure captured once in the
 * constructor, and ProgressHandler, which receives completion fractions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using AlviRel.Model;
using System.IO.Compression;
using AlviRel.Data.Interface;
using AlviRel.Data.API.Service;
using AlviRel.Helpers;
using AlviRel.Data.API.Exceptions;
using Xamarin.Forms;

namespace AlviRel.Data.API
{
    public class Downloader : Service.API
    {
        /// <summary>
        /// Optional receiver for progress fractions; when it is null, progress reports are skipped
        /// and downloads still proceed. In StartDownloadFromApiAsync and UnzipAsync, reports are
        /// raised from inside Task.Run.
        /// </summary>
        public IProgress<double> ProgressHandler { get; set; }
        /// <summary>
        /// Raised with the value of the product-name response header the first time headers are
        /// read during a server-file download, even when that value is null.
        /// </summary>
        public event EventHandler<string> NameUpdated;
        /// <summary>
        /// Fixed at construction and used by every operation of this instance, so one cancellation
        /// stops them all.
        /// </summary>
        CancellationToken CancellationToken { get; set; }
        /// <summary>
        /// Free bytes in the temp folder, measured once in the constructor and not refreshed later.
        /// Each download requires at least twice the announced content length to fit within it.
        /// </summary>
        private UInt64 DiskSpace { get; set; }
        /// <summary>
        /// The path is rebuilt on each access; the constructor creates the folder so that later
        /// FileStream calls can create files in it.
        /// </summary>
        private static string TmpPath
        {
            get { return Path.Combine(FileSystemLocations.DocumentsDirectory, "dlTemp"); }
        }
        public Downloader(CancellationToken cancellationToken)
        {
            CancellationToken = cancellationToken;
            // CreateDirectory does nothing if the folder exists. It must run before
            // GetFreeDiskspace so that the queried path exists.
            Directory.CreateDirectory(TmpPath);
            IStorage storage = DependencyService.Get<IStorage>();
            DiskSpace = storage.GetFreeDiskspace(TmpPath);
        }
        /// <summary>
        /// Returns the path of the downloaded temp file. Throws for an empty token or when no
        /// access token is stored. HTTP, disk-space and I/O errors propagate after the partial file
        /// has been deleted.
        /// </summary>
        public async Task<String> StartDownloadFromApiAsync(string DownloadToken)
        {
            if (String.IsNullOrEmpty(DownloadToken))
                throw new Exception("Invalid downloadToken");
            if (!IsAuthorized)
                throw new UnauthorizedException();
            // A fresh GUID file name keeps simultaneous downloads from overwriting one another.
            Guid guid = Guid.NewGuid();
            string filename = Path.Combine(TmpPath, guid.ToString());
            var url = "https://shop.example/app-api/download-get";
            
            await Task.Run(async () =>
            {
                try
                {
                    using (var hc = new HttpClient()
                    {
                        Timeout = TimeSpan.FromMinutes(10.0)
                    })
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        // The server receives the download token together with the stored access
                        // token as form fields.
                        var postData = new List<KeyValuePair<string, string>>
                        {
                            new KeyValuePair<string,string>("dl-token",DownloadToken),
                            new KeyValuePair<string,string>("token",AccessToken)
                        };
                        request.Content = new FormUrlEncodedContent(postData);
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk in 64 KB chunks rather than buffered in memory.
                        using (HttpResponseMessage response = await hc.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken))
                        {
                            response.EnsureSuccessStatusCode();
                            // A missing Content-Length becomes 0, which passes the space check and
                            // disables progress. Example: a 300 MB body needs more than 600 MB
                            // free, otherwise DiskSpaceException is thrown.
                            var totalLength = (int)(response.Content.Headers.ContentLength ?? 0);
                            if (DiskSpace < (ulong)(totalLength * 2L))
                                throw new DiskSpaceException();
                            using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                            using(FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                            {
                                byte[] buffer = new byte[65536];
                                int totalRead = 0;
                                while (true)
                                {
                                    int read = await contentStream.ReadAsync(buffer, 0, buffer.Length, CancellationToken);
                                    // If cancellation is seen here, the loop ends normally and the
                                    // truncated file's path is still returned. A cancellation
                                    // thrown by ReadAsync instead goes through the catch below,
                                    // which deletes the file.
                                    if (CancellationToken.IsCancellationRequested || read == 0)
                                    {
                                        break;
                                    }
                                    totalRead += read;
                                    await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                    // Skipped without a handler or with an unknown length, which
                                    // also avoids dividing by zero. Example: 32768 of 65536 bytes
                                    // reports 0.5.
                                    if (ProgressHandler == null || totalLength == 0)
                                    {
                                        continue;
                                    }
                                    ProgressHandler.Report((double)totalRead / (double)totalLength);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, the partial file is removed before the error is logged and
                    // rethrown with its original stack.
                    if (File.Exists(filename))
                        File.Delete(filename);
                    ExceptionHandler.LogException(ex);
                    throw;
                }
            }, CancellationToken).ConfigureAwait(false);
            return filename;
        }
        /// <summary>
        /// Returns the temp file path plus the id, name and ".mix" flag taken from the headers;
        /// fields whose headers were absent stay null or false. A WowException is passed to
        /// HandleKnownIssue and not rethrown, so the tuple is returned in that case too.
        /// </summary>
        public async Task<(string filename, string productID, string productName, bool isMyMix)> StartDownloadFromServerFileAsync(Uri uri)
        {
            // Turns the custom scheme into https. Every occurrence of that scheme text is
            // replaced, not only the leading one.
            var uriStr = uri.AbsoluteUri.Replace("wow-download", "https");
            // Only hosts accepted by IsServerHost are downloaded from; anything else, or an
            // unparsable result, throws.
            if (!Uri.TryCreate(uriStr, UriKind.Absolute, out var downloadUri) || !IsServerHost(downloadUri.Host))
                throw new Exception("Invalid URI");
            Guid guid = Guid.NewGuid();
            string filename = Path.Combine(TmpPath, guid.ToString());

            WebClient webClient = new GZipWebClient();
            string id = null;
            string name = null;
            bool isMyMix = false;
            // Ensures the headers are parsed only once, on the first progress event where they are
            // available.
            bool updatedInfo = false;
            // Header problems cannot be thrown out of the event handler, so they are stored here.
            // The next progress event cancels the client, and the stored error is thrown once the
            // await below finishes or fails.
            Exception downloadException = null;
            try
            { 
                webClient.Proxy = null;
                var weak = new WeakReference<WebClient>(webClient);
                ulong fileSize = 0;

                // Runs on each progress event. It cancels when the token fires or an error is
                // recorded, otherwise it parses the headers once and reports progress.
                webClient.DownloadProgressChanged += (sender, e) =>
                {
                    if (this.CancellationToken.IsCancellationRequested || downloadException != null)
                    {
                        webClient.CancelAsync();
                        return;
                    }
                    // Below 5% the percentage is coarse, so the fraction is computed from bytes
                    // received. If no size is known yet, 200 MB is assumed, so 50 MB received
                    // reports 0.25. The first event always uses that fallback because fileSize is
                    // only parsed afterwards.
                    double baseCalculation = (double)(e.ProgressPercentage) / 100;

                    if (e.ProgressPercentage < 5)
                        baseCalculation = e.BytesReceived / (double)(fileSize > 0 ? fileSize : 2e+8);

                    if (!updatedInfo)
                    {
                        weak.TryGetTarget(out var wc);
                        var resHeaders = wc?.ResponseHeaders?.AllKeys;
                        if (resHeaders != null)
                        {
                            updatedInfo = true;
                            // The item is flagged as a mix when the Content-Disposition file name
                            // contains ".mix".
                            if (Array.IndexOf(resHeaders, "Content-Disposition") >= 0)
                            {
                                var cd = new ContentDisposition(wc.ResponseHeaders["Content-Disposition"]);
                                if (cd == null || cd.FileName == null)
                                {
                                    downloadException = new Exception("Content-Disposition cannot be null");
                                }
                                isMyMix = cd.FileName?.Contains(".mix") == true;
                            }
                            // An unparsable Content-Length leaves fileSize at 0, which skips the
                            // space check and keeps the percentage-based progress.
                            if (Array.IndexOf(resHeaders, "Content-Length") >= 0)
                            {
                                ulong.TryParse(wc.ResponseHeaders["Content-Length"], out fileSize);
                                if (fileSize > 0)
                                {
                                    // Example: a 1 GB file with 1.5 GB free records
                                    // DiskSpaceException, and the next progress event cancels the
                                    // download.
                                    if ((fileSize * 2) > DiskSpace)
                                        downloadException = new DiskSpaceException();
                                }
                            }
                            if (Array.IndexOf(resHeaders, "X-Wow-Product-Name") >= 0)
                            {
                                name = wc.ResponseHeaders["X-Wow-Product-Name"];
                                if (name == null)
                                {
                                    downloadException = new Exception("Product Name cannot be null");
                                }
                                NameUpdated?.Invoke(this, name);
                            }
                            if (Array.IndexOf(resHeaders, "X-Wow-Unique-Id") >= 0)
                            {
                                id = wc.ResponseHeaders["X-Wow-Unique-Id"];
                                if (id == null)
                                    downloadException = new Exception("Product ID cannot be null");
                            }
                        }
                    }
                    this.ProgressHandler?.Report(baseCalculation);
                };
                // The await completes when the file is fully written. A cancellation made by the
                // handler surfaces here as an exception and lands in the general catch.
                await webClient.DownloadFileTaskAsync(downloadUri, filename);
                // Covers an error recorded on the final progress events when the download still
                // completed.
                if (downloadException != null)
                    throw downloadException;
            }
            catch (WowException e)
            {
                // Known issues are reported through HandleKnownIssue and swallowed after the file
                // is removed.
                if (File.Exists(filename))
                    File.Delete(filename);
                ExceptionHandler.HandleKnownIssue(e);
            }
            catch(Exception e)
            {
                if (File.Exists(filename))
                    File.Delete(filename);
                ExceptionHandler.LogException(e);
                // When the handler cancelled the download, the recorded header error is thrown
                // instead of the cancellation error.
                if (downloadException != null)
                    throw downloadException;
                throw;
            }
            finally
            {
                // The client is disposed on every path, including the handled and rethrown ones.
                webClient.Dispose();
            }
            return (filename, id, name, isMyMix);
        }
        /// <summary>
        /// Accepts either of two fixed domains exactly or any subdomain of them, ignoring case.
        /// Because of the leading dot, a host that merely ends with the same letters does not
        /// match.
        /// </summary>
        private static bool IsServerHost(string host)
        {
            return new[] { "files.example", "shop.example" }.Any(d =>
                host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Lower-case extensions only; entries are lower-cased before being compared with this
        /// list.
        /// </summary>
        static string[] AllowedExtensions = { "mp3", "jpg" };
        /// <summary>
        /// Returns one tuple for each extracted entry: the hashed base name, the extension and the
        /// entry's own name. The archive file is deleted whether extraction succeeds or fails.
        /// </summary>
        public async Task<List<(string id, string extension, string name)>> UnzipAsync(string file, string destinationDir)
        {
            if (String.IsNullOrEmpty(file) || String.IsNullOrEmpty(destinationDir))
                throw new ArgumentException();
            var tuples = new List<(string id, string extension, string name)>();
            Directory.CreateDirectory(destinationDir);
            // If the token is already cancelled, Task.Run never runs the body, so the archive is
            // neither extracted nor deleted.
            await Task.Run(() =>
            {
                try
                {
                    using (ZipArchive zipArchive = ZipFile.OpenRead(file))
                    {
                        foreach (ZipArchiveEntry entry in zipArchive.Entries)
                        {
                            // The extension is the text after the last dot, for example "Album/01
                            // Track.MP3" gives "mp3". A name without a dot yields the whole name,
                            // which then fails the allowed-extension check.
                            var ext = entry.FullName.Split(".", StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.ToLower();
                            if (!String.IsNullOrEmpty(ext) && AllowedExtensions.Contains(ext))
                            {
                                Guid guid = Guid.NewGuid();
                                // The entry is first written under a GUID name, because its final
                                // name comes from GetHashIdentifierForFile on the written file.
                                string filePath = Path.Combine(destinationDir, Path.Combine(destinationDir, guid + "." + ext));
                                using (Stream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, false))
                                {
                                    using (Stream stream = entry.Open())
                                    {
                                        stream.CopyTo(fileStream);
                                    }
                                }
                                var hashname = MusicManager.GetHashIdentifierForFile(filePath);
                                var newFilepath = Path.Combine(destinationDir, Path.Combine(destinationDir, hashname + "." + ext));
                                // If a file with the hashed name already exists, the new copy is
                                // discarded and the existing one is kept. The tuple is added
                                // either way.
                                if (File.Exists(newFilepath))
                                    File.Delete(filePath);
                                else
                                    File.Move(filePath, newFilepath);
                                tuples.Add((hashname, ext, entry.Name));
                            }
                            // Runs for skipped entries too, and is reported before the index
                            // advances. With 4 entries the reports are 0, 0.25, 0.5 and 0.75,
                            // never 1.
                            this.ProgressHandler?.Report((double)zipArchive.Entries.IndexOf(entry) / (double)zipArchive.Entries.Count);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHandler.LogException(ex);
                    throw;
                }
                finally
                {
                    // Runs after success or failure, so the caller must not reuse the archive
                    // path.
                    File.Delete(file);
                }
            }, CancellationToken);
            return tuples;
        }
    }
}
