/*
 * Copies custom playlists to the shop API's key-value store and reads them back. Each playlist
 * uses up to three entries: its group, stored under a key that is the JSON of its Id and Name; its
 * title list, stored under the Id plus "_Items"; and an optional base64 cover, stored under the
 * JSON of its Id and image name. Bulk backup first removes any shop entry whose key has the same
 * Id, then uploads. Removal writes null to the same keys, and loading rebuilds the group, titles
 * and cover bytes from them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using AlviRel.Helpers;

namespace AlviRel.Data.API.Service
{
    public class PlaylistBackupService : API
    {
        #region Singleton

        static readonly Lazy<PlaylistBackupService> _Instance = new Lazy<PlaylistBackupService>(() => new PlaylistBackupService());

        public static PlaylistBackupService Instance
        {
            get
            {
                return _Instance.Value;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Set while a bulk backup runs, so an overlapping call returns null instead of uploading
        /// the same playlists again.
        /// </summary>
        private bool BackupIsActive { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Uploads each unsynced, non-empty custom playlist and returns the ones whose writes all
        /// succeeded. Returns null when a backup is already running, the input is null or empty, or
        /// the user is not authorized.
        /// </summary>
        public async Task<IEnumerable<MusicMix>> BackupPlaylistsToShopApi(IEnumerable<MusicMix> mixes)
        {
            if (BackupIsActive || mixes == null || !mixes.Any() || !IsAuthorized)
            {
                return null;
            }

            // filter out allready synced playlists
            var unsynced = mixes.Where(x => (!x.Group.SyncedToApi) && x.MusicFiles.Any());
            // This throws before BackupIsActive is set, so a rejected call leaves the flag clear.
            if (unsynced.Any(x => x.Group.Type != TitleGroup.GroupType.CustomPlaylist))
            {
                throw new Exception("Only Custom Playlists can be uploaded.");
            }

            BackupIsActive = true;

            var updatedPlaylists = new List<MusicMix>();
            // Fetched once before the loop; a null result skips the removal step for every
            // playlist.
            var currentShopPlaylists = (await GetPlaylistsFromShopApi())?.ToArray();

            try
            {
                foreach (var playlist in unsynced)
                {
                    // remove playlist if it is already in the shop
                    var inShop = currentShopPlaylists?.Where(x => x.Id?.Equals(playlist.Group.Id) ?? false).FirstOrDefault();
                    // Matching is by Id only, so an entry stored under an older Name is also
                    // removed. A null cover key makes the removal look up the image key on the
                    // server.
                    if (inShop != null)
                    {
                        await RemovePlaylistFromShopApiWithPlaylistKey(inShop, null);
                    }

                    // A false result leaves the playlist out of the returned array.
                    var success = await BackupPlaylistToShopApi(playlist);
                    if (success)
                    {
                        updatedPlaylists.Add(playlist);
                    }
                }

            }
            catch (Exception e)
            {
                // An exception ends the loop early; playlists handled before it are still
                // returned.
                Console.WriteLine(e.Message);
            }

            BackupIsActive = false;

            return updatedPlaylists.ToArray();
        }

        /// <summary>
        /// Writes the group JSON, the title list and, when the group names an image and
        /// ArtworkManager finds its file, the base64 cover. Returns true only if every write
        /// succeeded, and false when unauthorized or on a logged exception. Example: group Id p1
        /// stores its titles under p1_Items.
        /// </summary>
        public async Task<bool> BackupPlaylistToShopApi(MusicMix playlist)
        {
            try
            {
                if (IsAuthorized)
                {
                    // data
                    var plJson = JsonConvert.SerializeObject(playlist.Group);
                    var plResponse = await Put(GetPlaylistKeyString(playlist.Group), plJson);

                    // Only each file's Title is stored, as a JSON array.
                    var titlesJson = JsonConvert.SerializeObject(playlist.MusicFiles.Select(x => x.Title));
                    var itemsResponse = await Put(GetItemsKey(playlist.Group.Id), titlesJson);

                    // cover image
                    var success = true;
                    var coverKey = GetCoverImageKey(playlist.Group);
                    var filePath = coverKey != null ? ArtworkManager.GetFilePathForCover(playlist) : null;
                    if (filePath != null)
                    {
                        var imageData = File.ReadAllBytes(filePath);
                        var base64 = Convert.ToBase64String(imageData);

                        var response = await Put(coverKey.ToString(), base64);
                        success = response.IsSuccess;
                    }

                    return plResponse.IsSuccess && itemsResponse.IsSuccess && success;
                }

            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }
            return false;
        }

        /// <summary>
        /// Clears the group, items and cover entries by putting null under their keys. Without a
        /// cover key, it uses the first image key on the server whose PlaylistId matches. If none
        /// matches, only two entries are cleared.
        /// </summary>
        public async Task<bool> RemovePlaylistFromShopApiWithPlaylistKey(PlaylistKey playlistKey, PlaylistImageKey coverKey = null)
        {
            try
            {
                if (IsAuthorized)
                {
                    // get image key if not passed
                    coverKey = coverKey ?? (await GetKeysFromShopApi<PlaylistImageKey>())?.Where(x => x.PlaylistId == playlistKey.Id).FirstOrDefault();

                    var plResponse = await Put(playlistKey.ToString(), null);
                    var itemsResponse = await Put(GetItemsKey(playlistKey.Id), null);

                    var success = true;
                    if (coverKey != null)
                    {
                        var response = await Put(coverKey.ToString(), null);
                        success = response.IsSuccess;
                    }   

                    return plResponse.IsSuccess && itemsResponse.IsSuccess && success;
                }

            }
            catch (Exception e)
            {
                ExceptionHandler.LogException(e);
            }
            return false;
        }

        public async Task<bool> RemovePlaylistFromShopApi(MusicMix playlist)
        {
            // Both keys come from the local group. A group with no image name gives a null cover
            // key, which triggers the server lookup.
            return await RemovePlaylistFromShopApiWithPlaylistKey(GetPlaylistKey(playlist.Group), GetCoverImageKey(playlist.Group));
        }

        /// <summary>
        /// Returns the group, titles and cover bytes for a key. Each part stays null when its entry
        /// is empty, and a null key or Id leaves all three null. Errors are logged, and whatever
        /// loaded before them is returned.
        /// </summary>
        public async Task<(TitleGroup group, Title[] items, byte[] coverImageData)> LoadPlaylistFromShopApi(PlaylistKey key)
        {
            TitleGroup group = null;
            Title[] items = null;
            byte[] coverImageData = null;

            if (key != null && key.Id != null)
            {
                try
                {
                    string value;
                    value = await Get(key.ToString());
                    if (!string.IsNullOrEmpty(value))
                    {
                        group = JsonConvert.DeserializeObject<TitleGroup>(value);
                    }

                    value = await Get(GetItemsKey(key.Id));
                    if (!string.IsNullOrEmpty(value))
                    {
                        items = JsonConvert.DeserializeObject<Title[]>(value);
                    }

                    // cover image
                    if (!string.IsNullOrEmpty(group?.ImageName))
                    {
                        // The cover key is built from the downloaded group, so its Id and
                        // ImageName come from the stored JSON, not from the key argument.
                        value = await Get(GetCoverImageKey(group).ToString());
                        if (!string.IsNullOrEmpty(value))
                        {
                            // Invalid base64 is ignored, which leaves coverImageData null.
                            try
                            {
                                coverImageData = Convert.FromBase64String(value);
                            }
                            catch { }
                        }

                        // if image data was not receiving -> remove image on playlist
                        if (coverImageData == null)
                        {
                            // Clearing ImageName stops the returned group from naming a cover that
                            // was not loaded.
                            group.ImageName = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    ExceptionHandler.LogException(e);
                }
            }

            return (group, items, coverImageData);
        }

        public Task<IEnumerable<PlaylistKey>> GetPlaylistsFromShopApi()
        {
            return GetKeysFromShopApi<PlaylistKey>();
        }

        private string GetPlaylistKeyString(TitleGroup playlist)
        {
            return GetPlaylistKey(playlist).ToString();
        }

        private PlaylistKey GetPlaylistKey(TitleGroup playlist)
        {
            return new PlaylistKey { Id = playlist.Id, Name = playlist.Name };
        }

        private string GetItemsKey(string playlistId)
        {
            return playlistId + "_Items";
        }

        /// <summary>
        /// Null when the group is null or has no image name; callers treat that as no cover.
        /// </summary>
        private PlaylistImageKey GetCoverImageKey(TitleGroup playlist)
        {
            if (string.IsNullOrEmpty(playlist?.ImageName))
            {
                return null;
            }
            return new PlaylistImageKey { PlaylistId = playlist.Id, ImageName = playlist.ImageName };
        }

        #endregion

        #region Json Classes

        /// <summary>
        /// Its JSON text is the storage key, so Id and Name must both match exactly.
        /// Required.Always makes Newtonsoft reject missing or null values in both directions.
        /// </summary>
        public class PlaylistKey
        {
            [JsonProperty(Required = Required.Always)]
            public string Id { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string Name { get; set; }

            public override string ToString()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        /// <summary>
        /// Uses the same key scheme for the cover entry, built from the playlist Id and image name.
        /// </summary>
        public class PlaylistImageKey
        {
            [JsonProperty(Required = Required.Always)]
            public string PlaylistId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string ImageName { get; set; }

            public override string ToString()
            {
                return JsonConvert.SerializeObject(this);
            }
        }

        #endregion
    }
}
