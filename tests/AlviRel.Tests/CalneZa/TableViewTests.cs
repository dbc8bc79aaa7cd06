using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CalneZa.Model;
using CalneZa.View;
using FormsPlatform;
using Xamarin.Forms;
using Xunit;

namespace AlviRel.Tests.CalneZa
{
    public class TableViewTests
    {
        public class Song { public string Name { get; set; } }
        public class Video { public string Name { get; set; } }
        public class TallSong : ITableItem { public string Name => "tall"; public double? Height { get; set; } = 110; }
        public class Album : DSObservableRangeCollection<object> { public string Name { get; set; } }

        static DataTemplate Template(string prefix) => new DataTemplate(() =>
        {
            var label = new Label();
            label.SetBinding(Label.TextProperty, new Binding("Name", stringFormat: prefix + "{0}"));
            return label;
        });

        static List<DSTableItemView> Rows(DSTableView table) => Ui.Descendants(table).OfType<DSTableItemView>().ToList();

        static string[] Texts(DSTableView table) => Rows(table).Select(r => ((Label)r.Content).Text).ToArray();

        [Fact]
        public void GroupedItems_TakeTemplatesByTypeName() => Platform.Run(() =>
        {
            var album = new Album { Name = "A" };
            album.AddRange(new object[] { new Song { Name = "s" }, new Video { Name = "v" } });
            var table = new DSTableView
            {
                GroupHeaderTemplates = new DSTypeNameDataTemplateDictionary { { "Album", Template("H:") } },
                ItemTemplates = new DSTypeNameDataTemplateDictionary { { "Song", Template("S:") }, { "Video", Template("V:") } },
                GroupHeaderHeight = 110,
                ItemsSource = new[] { album },
            };

            Assert.Equal(new[] { "H:A", "S:s", "V:v" }, Texts(table));
            Assert.Equal(new double[] { 110, 40, 40 }, Rows(table).Select(r => r.HeightRequest));
            Assert.Same(album, Rows(table)[2].GroupTag);
            return Task.CompletedTask;
        });

        [Fact]
        public void WithoutGroupTemplate_EveryEntryIsOnePlainRow() => Platform.Run(() =>
        {
            var album = new Album { Name = "A" };
            album.Add(new Song { Name = "s" });
            var table = new DSTableView { ItemTemplate = Template(""), ItemsSource = new object[] { album, new TallSong() } };

            Assert.Equal(new[] { "A", "tall" }, Texts(table));
            Assert.Equal(new double[] { 40, 110 }, Rows(table).Select(r => r.HeightRequest));
            return Task.CompletedTask;
        });

        [Fact]
        public void GroupExpandsAndCollapses_ThroughCollectionChanged() => Platform.Run(() =>
        {
            var album = new Album { Name = "A" };
            var source = new ObservableCollection<object> { album };
            var table = new DSTableView { GroupHeaderTemplate = Template("H:"), ItemTemplate = Template(""), ItemsSource = source };
            Assert.Equal(new[] { "H:A" }, Texts(table));

            album.ReplaceRange(new[] { new Song { Name = "s1" }, new Song { Name = "s2" } });
            Assert.Equal(new[] { "H:A", "s1", "s2" }, Texts(table));

            album.Clear();
            source.Add(new Song { Name = "x" });
            Assert.Equal(new[] { "H:A", "x" }, Texts(table));
            return Task.CompletedTask;
        });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TapOnRow_RunsClickCommandWhenItCanExecute(bool canExecute) => Platform.Run(() =>
        {
            Song clicked = null;
            var song = new Song { Name = "s" };
            var table = new DSTableView
            {
                ItemTemplate = Template(""),
                ItemsSource = new[] { song },
                ItemClickCommand = new DSAsyncCommand<Song>(s => { clicked = s; return Task.CompletedTask; }, _ => canExecute),
            };

            Ui.Tap(Rows(table).Single());

            Assert.Same(canExecute ? song : null, clicked);
            return Task.CompletedTask;
        });
    }
}
