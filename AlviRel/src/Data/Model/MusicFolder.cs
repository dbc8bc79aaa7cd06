/*
 * Wraps a stored Folder as a tree node that holds its sub folders, its visible mixes and one
 * folder-private mix for songs filed directly in the folder. Sub folders, mixes and the private
 * mix are each read from FolderRepository the first time they are used, and cached in fields.
 * Synchronous getters block on those loads. The change methods update the cached lists and, when
 * autosave is true, save the whole folder through MusicManager. The recursive search methods walk
 * the tree depth first from this node. They check the private mix, then the visible mixes, then
 * each sub folder in order, and return the first hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlviRel.Data.Database;
using AlviRel.Data.Database.Model;
using AlviRel.Helpers;

namespace AlviRel.Data.Model
{
    public class MusicFolder
    {
        public Folder MyFolder { get; }
        /// <summary>
        /// Backing cache for SubFolders; null means not loaded yet, and Reload sets it back to
        /// null.
        /// </summary>
        List<MusicFolder> _subFolders { get; set; }
        public IReadOnlyList<MusicFolder> SubFolders
        {
            // The first read blocks on LoadSubFolders().Result; later reads return the same cached
            // list, so changes made through AddSubFolder or RemoveSubFolder show up here.
            get { return _subFolders ?? (_subFolders = LoadSubFolders().Result); }
        }

        /// <summary>
        /// Holds every title group of the folder as loaded, including any of the folder-private
        /// type; only the public getter filters those out.
        /// </summary>
        List<MusicMix> _musicMixes { get; set; }
        public IReadOnlyList<MusicMix> MusicMixes
        {
            // Every call builds a new filtered list, so the result is a snapshot. For example, if
            // the cache holds two normal mixes and one private-type mix, the getter returns the
            // two normal ones.
            get { return (_musicMixes ?? (_musicMixes = LoadMixes().Result)).Where(x => x.Group.Type != TitleGroup.GroupType.FolderPrivateTitleGroup).ToList(); }
        }

        public bool IsEmpty
        {
            get
            {
                // The folder is empty only when it has no sub folders and no visible mixes, and
                // the private-mix check below also passes.
                bool hasMixes = SubFolders.Count > 0 || MusicMixes.Count > 0;
                // The || short-circuits, so MusicFiles is read only when a private mix exists.
                // Reading MusicFiles while none exists would go through PrivateMusicMix and create
                // and save a new one.
                return !hasMixes && Task.Run(async () => { bool hasPrivateMix = await HasPrivateMusicMixAsync(); return !hasPrivateMix || MusicFiles.Count == 0; }).GetAwaiter().GetResult();
            }
        }

        public MusicFolder(Folder folder)
        {
            MyFolder = folder;
        }

        /// <summary>
        /// Clears only the mix and sub folder caches, so the next read loads them again from the
        /// repository; the cached private mix is kept.
        /// </summary>
        public void Reload()
        {
            _musicMixes = null;
            _subFolders = null;
        }

        /// <summary>
        /// Lets callers load the cache without blocking, before the synchronous MusicMixes getter
        /// is used.
        /// </summary>
        public async Task PreloadMixes()
        {
            _musicMixes = await LoadMixes();
        }

        public async Task PreloadSubFolders()
        {
            _subFolders = await LoadSubFolders();
        }

        private async Task<List<MusicMix>> LoadMixes()
        {
            // ConfigureAwait(false) lets the getters that block on .Result finish without needing
            // the calling context to be free.
            var titleGroups = await FolderRepository.GetFolderTitleGroups(MyFolder.Id).ConfigureAwait(false);
            return titleGroups.Select(x => new MusicMix(x)).ToList();
        }

        private async Task<List<MusicFolder>> LoadSubFolders()
        {
            var folders = await FolderRepository.GetSubFolders(MyFolder.Id).ConfigureAwait(false);
            return folders.Select(x => new MusicFolder(x)).ToList();
        }

        /// <summary>
        /// Deletes this folder's expired visible mixes through MusicManager without autosave, then
        /// repeats the cleanup in each sub folder. It returns true if anything was deleted anywhere
        /// in the tree.
        /// </summary>
        public async Task<bool> CleanMixes()
        {
            MusicMix[] mixes = MusicMixes.Where(x => x.IsExpired).ToArray();
            foreach (MusicMix m in mixes)
            {
                await MusicManager.Instance.DeleteMusicMix(m, false);
            }
            bool removed = mixes.Any();
            foreach (var f in SubFolders)
            {
                // The non-short-circuit | combined with await means every sub folder is cleaned,
                // even after an earlier removal has already set removed to true.
                removed = removed | await f.CleanMixes();
            }
            return removed;
        }

        #region Change Mixes
        public async Task AddMusicMix(MusicMix mix, bool autosave = true)
        {
            // Reading the getter ensures the backing list is loaded, so the Add below never runs
            // on a null cache.
            _ = MusicMixes; //Init
            _musicMixes.Add(mix);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task RemoveMusicMix(MusicMix mix, bool autosave = true)
        {
            _ = MusicMixes; //Init
            _musicMixes.Remove(mix);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task ClearMusicMixes(bool autosave = true)
        {
            _ = MusicMixes; //Init
            _musicMixes.Clear();
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        /// <summary>
        /// The sub folder methods follow the same pattern as the mix methods above: load the cache,
        /// change the backing list, then save this folder if autosave is true.
        /// </summary>
        public async Task AddSubFolder(MusicFolder folder, bool autosave = true)
        {
            _ = SubFolders; //Init
            _subFolders.Add(folder);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task RemoveSubFolder(MusicFolder folder, bool autosave = true)
        {
            _ = SubFolders; //Init
            _subFolders.Remove(folder);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task ClearSubFolders(bool autosave = true)
        {
            _ = SubFolders; //Init
            _subFolders.Clear();
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }
        #endregion

        #region ReadOps
        /// <summary>
        /// Returns the folder whose private mix or visible mixes contain the mix, searching depth
        /// first; returns null if no folder in the tree holds it.
        /// </summary>
        public MusicFolder SearchParentFolderOfMix(MusicMix mix)
        {
            // The type check comes first so that HasPrivateMusicMix, which may block on a
            // repository query, only runs for private-type mixes.
            if (mix.Group.Type == TitleGroup.GroupType.FolderPrivateTitleGroup && HasPrivateMusicMix() && PrivateMusicMix == mix)
            {
                return this;
            }
            else if (MusicMixes.Contains(mix))
            {
                return this;
            }
            else
            {
                MusicFolder ret = null;
                foreach (var g in SubFolders)
                {
                    MusicFolder subSearch = g.SearchParentFolderOfMix(mix);
                    if (subSearch != null)
                    {
                        ret = subSearch;
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Finds the direct parent of a folder anywhere below this node by matching against each
        /// level's SubFolders list; this node itself is never returned for itself.
        /// </summary>
        public MusicFolder SearchParentFolderOfFolder(MusicFolder folder)
        {
            if (SubFolders.Contains(folder))
            {
                return this;
            }
            else
            {
                MusicFolder ret = null;
                foreach (var g in SubFolders)
                {
                    MusicFolder subSearch = g.SearchParentFolderOfFolder(folder);
                    if (subSearch != null)
                    {
                        ret = subSearch;
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Matches names exactly and case-sensitively with string.Equals. Only visible mixes are
        /// searched, so the private mix is never found by name.
        /// </summary>
        public MusicMix MusicMixWithName(string name, bool searchSubgroups = true)
        {
            MusicMix mix = MusicMixes.Where(x => x.Name.Equals(name)).FirstOrDefault();
            if (mix == null && searchSubgroups)
            {
                foreach (var g in SubFolders)
                {
                    MusicMix mixInGroup = g.MusicMixWithName(name);
                    if (mixInGroup != null)
                    {
                        mix = mixInGroup;
                        break;
                    }
                }
            }
            return mix;
        }

        /// <summary>
        /// The private mix is checked before the visible mixes, but only when the repository or
        /// cache confirms that one exists, so a lookup does not create it.
        /// </summary>
        public MusicMix MusicMixWithIdentifier(string identifier, bool searchSubgroups = true)
        {
            if (HasPrivateMusicMix() && PrivateMusicMix.Group.Id.Equals(identifier))
            {
                return PrivateMusicMix;
            }
            MusicMix mix = MusicMixes.Where(x => x.Group.Id.Equals(identifier)).FirstOrDefault();
            if (mix == null && searchSubgroups)
            {
                foreach (var f in SubFolders)
                {
                    MusicMix mixInFolder = f.MusicMixWithIdentifier(identifier);
                    if (mixInFolder != null)
                    {
                        mix = mixInFolder;
                        break;
                    }
                }
            }
            return mix;
        }

        public MusicMix MixForFile(MusicMixFile file, bool searchSubgroups = true)
        {
            // The existence check runs first because MusicFiles goes through PrivateMusicMix,
            // which would otherwise create an empty private mix.
            if (HasPrivateMusicMix() && MusicFiles.Contains(file))
            {
                return PrivateMusicMix;
            }
            MusicMix mix = MusicMixes.Where(x => x.MusicFiles.Contains(file)).FirstOrDefault();
            if (mix == null && searchSubgroups)
            {
                foreach (var f in SubFolders)
                {
                    MusicMix mixInFolder = f.MixForFile(file);
                    if (mixInFolder != null)
                    {
                        mix = mixInFolder;
                        break;
                    }
                }
            }
            return mix;
        }

        /// <summary>
        /// Collects matching mixes from this folder and, recursively, from all sub folders into one
        /// flat list. Order is parent first, then each sub folder's results in SubFolders order.
        /// </summary>
        public List<MusicMix> MusicMixesWithType(TitleGroup.GroupType groupType, bool searchSubgroups = true)
        {
            List<MusicMix> allMixes = new List<MusicMix>(MusicMixes.Where(x => x.Group.Type == groupType));
            // MusicMixes already filters out the private type, so for that type the list gets only
            // the private mix of each folder that has one.
            if (groupType == TitleGroup.GroupType.FolderPrivateTitleGroup && HasPrivateMusicMix())
            {
                allMixes.Add(PrivateMusicMix);
            }
            if (searchSubgroups)
            {
                foreach (var f in SubFolders)
                {
                    List<MusicMix> mixesInFolder = f.MusicMixesWithType(groupType);
                    if (mixesInFolder != null)
                    {
                        foreach (var mix in mixesInFolder)
                        {
                            allMixes.Add(mix);
                        }
                    }
                }
            }
            return allMixes;
        }

        /// <summary>
        /// Uses the same rule as SearchParentFolderOfMix but only reports whether some folder in
        /// the tree holds the mix.
        /// </summary>
        public bool ContainsMusicMix(MusicMix mix, bool recursiveSearch = true)
        {
            if (mix.Group.Type == TitleGroup.GroupType.FolderPrivateTitleGroup && HasPrivateMusicMix() && PrivateMusicMix == mix)
            {
                return true;
            }
            else
            {
                bool hasMix = MusicMixes.Contains(mix);
                if (!hasMix && recursiveSearch)
                {
                    foreach (var f in SubFolders)
                    {
                        bool hasMixInFolder = f.ContainsMusicMix(mix);
                        if (hasMixInFolder)
                        {
                            hasMix = true;
                            break;
                        }
                    }
                }
                return hasMix;
            }
        }

        public bool ContainsSubFolder(MusicFolder subfolder, bool recursiveSearch = true)
        {
            bool hasSubfolder = SubFolders.Contains(subfolder);
            if (!hasSubfolder && recursiveSearch)
            {
                foreach (var f in SubFolders)
                {
                    bool hasSubFolderInFolder = f.ContainsSubFolder(subfolder);
                    if (hasSubFolderInFolder)
                    {
                        hasSubfolder = true;
                        break;
                    }
                }
            }
            return hasSubfolder;
        }

        /// <summary>
        /// True when any mix name matches the tokens word-wise, or any file in a mix passes
        /// MusicManager.FilterMatch; the private mix is checked first, then visible mixes, then sub
        /// folders.
        /// </summary>
        public bool ContainsMusicMixMatchingSearchTokens(string[] searchTokens, bool recursiveSearch = true)
        {
            if (HasPrivateMusicMix())
            {
                if (StringAdditions.StringWordMatchesAnyTokens(PrivateMusicMix.Name, searchTokens) ||
                    PrivateMusicMix.MusicFiles.Any(x => MusicManager.FilterMatch(x, searchTokens)))
                {
                    return true;
                }
            }

            bool hasMix = MusicMixes.Where(x =>
                StringAdditions.StringWordMatchesAnyTokens(x.Name, searchTokens) ||
                x.MusicFiles.Where(y => MusicManager.FilterMatch(y, searchTokens)).Any()).Any();
            if (!hasMix && recursiveSearch)
            {
                foreach (var f in SubFolders)
                {
                    bool hasMixMatchingSearchTokensInFolder = f.ContainsMusicMixMatchingSearchTokens(searchTokens);
                    if (hasMixMatchingSearchTokensInFolder)
                    {
                        hasMix = true;
                        break;
                    }
                }
            }
            return hasMix;
        }
        #endregion

        #region Mix Mixes
        /// <summary>
        /// Synchronous wrapper that runs the async check on the thread pool and blocks the caller
        /// until the repository answers.
        /// </summary>
        public bool HasPrivateMusicMix()
        {
            return Task.Run(() => HasPrivateMusicMixAsync()).GetAwaiter().GetResult();
        }

        public async Task<bool> HasPrivateMusicMixAsync()
        {
            // A cached private mix counts as existing without a query; otherwise the answer comes
            // from the stored title groups, so checking never creates a mix.
            if (_privateMusicMix != null)
            {
                return true;
            }
            else
            {
                var titleGroups = await FolderRepository.GetFolderTitleGroups(MyFolder.Id).ConfigureAwait(false);
                return (titleGroups.Any(x => x.Type == TitleGroup.GroupType.FolderPrivateTitleGroup));
            }
        }

        /// <summary>
        /// Cache for the folder-private mix; ClearMusicMixFiles resets it to null after deleting
        /// that mix.
        /// </summary>
        MusicMix _privateMusicMix;
        MusicMix PrivateMusicMix
        {
            // Reading this property creates the private mix if none is stored, so callers that
            // must not create one check HasPrivateMusicMix first.
            get { return _privateMusicMix ?? (_privateMusicMix = LoadPrivateMusicMix().Result); }
        }
        public IReadOnlyList<MusicMixFile> MusicFiles
        {
            get { return PrivateMusicMix.MusicFiles; }
        }

        /// <summary>
        /// Wraps the stored private-type title group if there is one. Otherwise it creates an empty
        /// mix named after the folder, marks it private and saves it before returning it.
        /// </summary>
        private async Task<MusicMix> LoadPrivateMusicMix()
        {
            var titleGroups = await FolderRepository.GetFolderTitleGroups(MyFolder.Id).ConfigureAwait(false);
            TitleGroup group = titleGroups.FirstOrDefault(x => x.Type == TitleGroup.GroupType.FolderPrivateTitleGroup);
            if (group != null)
            {
                return new MusicMix(group);
            }
            else
            {
                MusicMix privateMix = await MusicManager.Instance.CreateEmptyMix(MyFolder.Name, this);
                privateMix.Group.Type = TitleGroup.GroupType.FolderPrivateTitleGroup;
                await MusicManager.Instance.SaveMix(privateMix);
                return privateMix;
            }
        }

        /// <summary>
        /// The title-level methods forward to the private mix, creating it on first use, then save
        /// this folder too when autosave is true.
        /// </summary>
        public async Task AddTitleAsync(Title title, bool autosave = true)
        {
            await PrivateMusicMix.AddTitleAsync(title, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task AddMusicMixFileAsync(MusicMixFile file, bool autosave = true)
        {
            await PrivateMusicMix.AddMusicMixFileAsync(file, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task InsertTitleAsync(int index, Title title, bool autosave = true)
        {
            await PrivateMusicMix.InsertTitleAsync(index, title, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task InsertMusicMixFileAsync(int index, MusicMixFile file, bool autosave = true)
        {
            await PrivateMusicMix.InsertMusicMixFileAsync(index, file, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        /// <summary>
        /// Indices refer to the private mix's file list; see MusicMix.MoveMusicMixFile for how
        /// toIndex is applied.
        /// </summary>
        public async Task MoveMusicMixFile(int fromIndex, int toIndex, bool autosave = true)
        {
            await PrivateMusicMix.MoveMusicMixFile(fromIndex, toIndex, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task RemoveMusicMixFileAsync(MusicMixFile file, bool autosave = true)
        {
            await PrivateMusicMix.RemoveMusicMixFileAsync(file, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task RemoveMusicMixFileAtAsync(int index, bool autosave = true)
        {
            await PrivateMusicMix.RemoveMusicMixFileAtAsync(index, autosave);
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }

        public async Task ClearMusicMixFiles(bool autosave = true)
        {
            // Returns early so that clearing a folder without a private mix does not create one
            // just to delete it.
            bool hasPrivateMix = await HasPrivateMusicMixAsync();
            if (!hasPrivateMix)
            {
                return;
            }
            await PrivateMusicMix.ClearMusicMixFiles(autosave);
            // The emptied private mix is deleted from storage rather than kept, so a cleared
            // folder no longer reports a private mix.
            await MusicManager.Instance.DeleteMusicMix(PrivateMusicMix, false);
            // Without this reset, HasPrivateMusicMixAsync would keep returning true for the
            // deleted mix, and later additions would go to it.
            _privateMusicMix = null; //We need to reset it so that we actually create a new one if we add a song
            if (autosave)
            {
                await MusicManager.Instance.SaveMusicFolder(this);
            }
        }
        #endregion

        /// <summary>
        /// Returns the first folder, depth first, whose private mix contains the file; files that
        /// sit only in visible mixes are not matched here.
        /// </summary>
        public MusicFolder SearchParentFolderOfFile(MusicMixFile file)
        {
            if (HasPrivateMusicMix() && PrivateMusicMix.MusicFiles.Contains(file))
            {
                return this;
            }
            else
            {
                MusicFolder ret = null;
                foreach (var g in SubFolders)
                {
                    MusicFolder subSearch = g.SearchParentFolderOfFile(file);
                    if (subSearch != null)
                    {
                        ret = subSearch;
                        break;
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Collects every folder in the tree whose private mix contains a file with the title's Id.
        /// With onlySearchSubfolders set, this folder itself is skipped.
        /// </summary>
        public MusicFolder[] FoldersContainingTitleInPrivateMix(Title title, bool onlySearchSubfolders = false)
        {
            List<MusicFolder> results = new List<MusicFolder>();
            if (!onlySearchSubfolders && HasPrivateMusicMix() && PrivateMusicMix.MusicFiles.Any(x => x.Title.Id == title.Id))
            {
                results.Add(this);
            }
            foreach (var subfolder in SubFolders)
            {
                // Sub folders are searched with the default false, so each of them checks its own
                // private mix as well as its children.
                var resultsInSubFolder = subfolder.FoldersContainingTitleInPrivateMix(title);
                foreach (var resultsInSubFolderElement in resultsInSubFolder)
                {
                    results.Add(resultsInSubFolderElement);
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Reading both getters loads the caches, so the backing lists used below are not null.
        /// </summary>
        public async Task SaveWithoutInvokingEvents()
        {
            //Init
            _ = MusicMixes;
            _ = SubFolders;

            await FolderRepository.SaveFolder(MyFolder);
            // Saves the unfiltered backing list, so private-type groups loaded with the folder are
            // written back along with the visible mixes.
            await FolderRepository.SaveTitleGroupsForFolder(MyFolder.Id, _musicMixes.Select(x => x.Group));
            await FolderRepository.SaveSubFoldersForFolder(MyFolder.Id, _subFolders.Select(x => x.MyFolder));
        }
    }
}
