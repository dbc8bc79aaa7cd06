// Runs once before any test: the Forms platform stand-in and the app's folders in a fresh
// temporary folder. Tests share these statics, so they run one at a time, in a fixed order: the
// classes that start the App last, as its start leaves work on the main thread for a few seconds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using AlviRel.Helpers;
using SQLite;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("AlviRel.Tests.AppTestsLast", "AlviRel.Tests")]

namespace AlviRel.Tests
{
    static class TestSetup
    {
        public static string Root { get; private set; }

        // Rows in the tables of an old database (before the renames to Folder...), made before any repository runs.
        public static readonly Guid LegacyParent = Guid.NewGuid(), LegacyChild = Guid.NewGuid();
        public const string LegacyGroupId = "legacy-group";

        [ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "alvirel-tests-" + Path.GetRandomFileName());
            FileSystemLocations.DocumentsDirectory = Directory.CreateDirectory(Path.Combine(Root, "Documents")).FullName;
            FileSystemLocations.LibraryDirectory = Directory.CreateDirectory(Path.Combine(Root, "Library")).FullName;
            Android.Content.Context.DataDirectory = FileSystemLocations.LibraryDirectory;
            FormsPlatform.Platform.Init(Path.Combine(Root, "Forms"));

            using var db = new SQLiteConnection(Path.Combine(FileSystemLocations.LibraryDirectory, "WowData.sqlite"));
            db.Execute("CREATE TABLE PlaylistGroup (Id varchar(36) PRIMARY KEY, Name varchar, Type integer)");
            db.Execute("CREATE TABLE PlaylistGroupTitleGroup (Id varchar(36) PRIMARY KEY, PlaylistGroupId varchar(36), TitleGroupId varchar)");
            db.Execute("CREATE TABLE PlaylistGroupPlaylistSubGroup (Id varchar(36) PRIMARY KEY, ParentGroupId varchar(36), PlaylistGroupId varchar(36))");
            db.Execute("INSERT INTO PlaylistGroup VALUES (?, ?, ?), (?, ?, ?)", LegacyParent.ToString(), "Old parent", 0, LegacyChild.ToString(), "Old child", 0);
            db.Execute("INSERT INTO PlaylistGroupTitleGroup VALUES (?, ?, ?)", Guid.NewGuid().ToString(), LegacyChild.ToString(), LegacyGroupId);
            db.Execute("INSERT INTO PlaylistGroupPlaylistSubGroup VALUES (?, ?, ?)", Guid.NewGuid().ToString(), LegacyParent.ToString(), LegacyChild.ToString());
        }
    }

    public class AppTestsLast : ITestCollectionOrderer
    {
        static readonly string[] StartTheApp = { ".Droid.", ".Player.", ".BackupAndCoverTests", ".Screens." };

        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => Array.FindIndex(StartTheApp, c.DisplayName.Contains)).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
