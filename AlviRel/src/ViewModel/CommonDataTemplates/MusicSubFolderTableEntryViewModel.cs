/*
 * Presents one music subfolder as a fixed-height table row. It shows a fixed folder icon, the
 * folder's name, and counts of its nested folders and its playlists, each paired with translated
 * label text.
 */
using System;
using System.Collections.Generic;
using CalneZa.View;
using AlviRel.Data.Model;
using AlviRel.Helpers;
using Xamarin.Forms;

namespace AlviRel.ViewModel.CommonDataTemplates
{
    public class MusicSubFolderTableEntryViewModel : List<object>, ITableItem, ITemplateItem
    {
        public MusicFolder SubFolder { get; private set; }

        /// <summary>
        /// Defaults to 110 and can be changed by callers; nullable, so a row can carry no height.
        /// </summary>
        public double? Height { get; set; } = 110;

        public MusicSubFolderTableEntryViewModel(MusicFolder subfolder)
        {
            SubFolder = subfolder;
        }

        public ImageSource Artwork
        {
            get
            {
                return ImageSource.FromFile("wowfolder");
            }
        }

        public string Name
        {
            get
            {
                return SubFolder.MyFolder.Name;
            }
        }

        public string Description
        {
            get
            {
                string folderText = StringAdditions.Translate("Folder(s)");
                // For example, 3 subfolders gives "3 " followed by the translated "Folder(s)"
                // text.
                return string.Format("{0} {1}", SubFolder.SubFolders.Count, folderText);
            }
        }

        public string Description2
        {
            get
            {
                string playlistText = StringAdditions.Translate("Playlist(s)");
                // Counts the folder's music mixes, which are labelled as playlists.
                return string.Format("{0} {1}", SubFolder.MusicMixes.Count, playlistText);
            }
        }

        /// <summary>
        /// Always null, so this row names no specific template.
        /// </summary>
        public string TemplateName { get => null; }
    }
}
