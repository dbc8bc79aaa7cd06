/*
 * Defines folder rows and two link tables: one row pairs a folder with a title group, and one
 * pairs a parent folder with a child folder. A folder tree is built by following FolderSubFolder
 * rows down from a root folder.
 */
using SQLite;
using System;

namespace AlviRel.Data.Database.Model
{
    public class Folder
    {
        /// <summary>
        /// Primary key
        /// </summary>
        [PrimaryKey]
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; }

        public FolderType Type { get; set; }



        /// <summary>
        /// Mapping-Tabelle
        /// </summary>
        public class FolderTitleGroup
        {
            /// <summary>
            /// Primary key
            /// </summary>
            [PrimaryKey]
            public Guid Id { get; set; } = Guid.NewGuid();

            public Guid FolderId { get; set; }
            /// <summary>
            /// Unlike FolderId, this key is a string, so it is compared as text rather than as a
            /// Guid.
            /// </summary>
            public string TitleGroupId { get; set; }
        }


        /// <summary>
        /// Mapping-Tabelle: verweist auf einen parent-Folder (=Mutter) und die IDs der untergeordneten Folder (Kinder)
        /// </summary>
        public class FolderSubFolder
        {
            /// <summary>
            /// Primary key
            /// </summary>
            [PrimaryKey]
            public Guid Id { get; set; } = Guid.NewGuid();

            public Guid ParentFolderId { get; set; }   // parent folder

            /// <summary>
            /// The child folder; a parent with several children has one row per child.
            /// </summary>
            public Guid FolderId { get; set; }
        }



        /// <summary>
        /// SQLite-net stores these by position as integers, so reordering or inserting members
        /// changes the meaning of saved rows.
        /// </summary>
        public enum FolderType
        {
            Sub,
            PlaylistsRoot,
            DownloadsRoot,
            MyMixxRoot,
        }
    }
}
