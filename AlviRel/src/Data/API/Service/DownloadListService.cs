/*
 * Lazily created singleton that holds the signed-in user's download list. It fetches the list,
 * keeps only entries that have an app file and are still valid, and removes items the user hid
 * through a local repository. The full server list stays in UnfilteredDownloads, so hiding or
 * unhiding refilters without a new request. Published changes raise DataChanged. The list reloads
 * on every login change and is cleared when no token is stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AlviRel.Data.API.Extensions;
using AlviRel.Data.API.Model;
using AlviRel.Data.Database;
using AlviRel.Helpers;

namespace AlviRel.Data.API.Service
{
    public class DownloadListService : API
    {
        public event EventHandler DataChanged;
        static readonly Lazy<DownloadListService> _Instance = new Lazy<DownloadListService>(() => new DownloadListService());
        public static DownloadListService Instance => _Instance.Value;
        DownloadListItem[] UnfilteredDownloads { get; set; }
        public DownloadListItem[] Downloads { get; set; }
        public DownloadListService()
        {
            // Every login or logout reruns Init. The handler is attached once, when the instance
            // is created.
            LoginService.Instance.LoginChanged += async (sender, e) =>
            {
                await Init();
            };
        }
        public async Task Init()
        {
            // The value is discarded; the property is read only for the side effects of its
            // getter.
            var _ = ApiService.Instance;
            if (IsAuthorized == true)
            {
                // Loads only when no list is cached; Update clears the cache first to force a
                // reload. A failed query leaves Downloads null and raises no event.
                if (Downloads == null)
                {
                    var query = await DownloadList().ConfigureAwait(false);
                    if (query?.IsSuccess == true)
                    {
                        UnfilteredDownloads = query.Downloads;
                        Downloads = await FilterHiddenItems(UnfilteredDownloads).ConfigureAwait(false);
                        DataChanged?.Invoke(this, null);
                    }
                }
            } else
            {
                // When logged out, the list is cleared, and the event is raised only if a list had
                // been published before.
                var raiseEvent = Downloads != null;
                Downloads = null;
                if (raiseEvent)
                    DataChanged?.Invoke(this, null);
            }
            
        }
        /// <summary>
        /// Returns the temp file path, or null on failure or cancellation, as produced by
        /// SendPostDownloadRequestAsync.
        /// </summary>
        public async Task<String> DownloadItem(String downloadToken, System.Threading.CancellationToken cancellationToken = default, IProgress<double> progress = null)
        {
            var requestParams = new NameValueCollection();
            requestParams["token"] = AccessToken;
            requestParams["dl-token"] = downloadToken;

            return await SendPostDownloadRequestAsync("download-get", requestParams, cancellationToken, progress);
        }

        #region Download Info/List
        public Task Update()
        {
            Downloads = null;
            return Init();
        }
        /// <summary>
        /// Serves the cached list or reloads it. The result can still be null when not authorized
        /// or when the request fails.
        /// </summary>
        public async Task<DownloadListItem[]> GetDownloadsAsync()
        {
            if (Downloads != null)
                return Downloads;
            await Update();
            return Downloads;
        }
        /// <summary>
        /// Persists the hidden id first, then refilters only if a server list is loaded. Otherwise
        /// the id takes effect on the next load.
        /// </summary>
        public async Task HideItem(DownloadListItem item)
        {
            await DownloadListFilterRepository.AddHiddenItem(item.Id);
            if (UnfilteredDownloads != null)
            {
                Downloads = await FilterHiddenItems(UnfilteredDownloads).ConfigureAwait(false);
                DataChanged?.Invoke(this, null);
            }
        }
        public async Task UnhideItem(DownloadListItem item)
        {
            await DownloadListFilterRepository.RemoveHiddenItem(item.Id);
            if (UnfilteredDownloads != null)
            {
                Downloads = await FilterHiddenItems(UnfilteredDownloads).ConfigureAwait(false);
                DataChanged?.Invoke(this, null);
            }
        }
        private async Task<DownloadListResponse> DownloadList()
        {
            var requestParams = new NameValueCollection();
            requestParams["token"] = AccessToken;

            var result = await SendPostRequestAsync("download-list", requestParams);
            try
            {
                var dlResult = JsonConvert.DeserializeObject<DownloadListResponse>(result);
                // Entries without an app file or whose validity has expired are dropped here. A
                // null body or a missing download array throws, which is logged and yields null.
                dlResult.Downloads = dlResult.Downloads.Where(x => x.AppFileAvailable && x.GetValidUntil().IsValid()).ToArray();
                return dlResult;
            }
            catch(Exception e)
            {
                ExceptionHandler.LogException(e);
                return null;
            }
        }
        private async Task<DownloadListItem[]> FilterHiddenItems(DownloadListItem[] allItems)
        {
            if (allItems == null)
                return null;
            var hidden = await DownloadListFilterRepository.GetAllHiddenItems();
            // An item is hidden when any stored entry's DownloadId equals its Id; entries with a
            // null DownloadId never match.
            return allItems.Where(x => !hidden.Any(y => y.DownloadId?.Equals(x.Id) == true)).ToArray();
        }
        #endregion
    }
}
