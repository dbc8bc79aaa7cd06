/*
 * Wraps one MusicMixFile as a bindable list row: DisplayName builds the numbered "artist - title"
 * text, FormattedDisplayName colors the part that matches the search tokens, and the other getters
 * read tempo, comments and folder counts live from the shared manager singletons. The constructor
 * subscribes to three singleton events, and their handlers only raise PropertyChanged for the
 * getters they affect, so bound views re-read those values. Dispose must be called to detach those
 * handlers again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CalneZa.View;
using AlviRel.Data;
using AlviRel.Data.Database.Model;
using AlviRel.Data.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using MusicManager = AlviRel.Data.MusicManager;

namespace AlviRel.ViewModel.CommonDataTemplates
{
    public class MusicMixFileTableEntryViewModel : INotifyPropertyChanged, IDisposable, ITableItem, ITemplateItem
    {
        /// <summary>
        /// Search tokens; null means no highlighting, and FormattedDisplayName then returns the
        /// plain DisplayName.
        /// </summary>
        private string[] _highlightedTokens;

        public MusicMixFile File { get; private set; }

        public bool IncludeTitleNumbersInDisplayName { get; set; } = true;

        /// <summary>
        /// Each instance stays subscribed to the three singleton events until Dispose runs.
        /// </summary>
        public MusicMixFileTableEntryViewModel(MusicMixFile file)
        {
            File = file;
            PlayerManager.Instance.PlayingSongChangedEvent += PlayingSongChangedEvent;
            TempoManager.Instance.TargetTempoChangedEvent += TargetTempoChangedEvent;
            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;
        }

        private void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            // A change touching any mix that contains a file with the same title id marks the
            // comment and folder getters as stale; changes with no mix are ignored.
            if (e.Mix != null && e.Mix.MusicFiles.Any(x => x.Title.Id == File.Title.Id))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasDefaultComment)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChildOfAnyMymixxFolders)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberOfMyMixxParentFolders)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void PlayingSongChangedEvent(object sender, PlayerManager.PlayingSongChangedEventArgs e)
        {
            // Compared with ==, so both the track that stopped and the one that started refresh
            // their IsPlaying.
            if (File == e.OldItem || File == e.NewItem)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
            }
        }

        private void TargetTempoChangedEvent(object sender, TempoManager.TargetTempoChangedEventArgs e)
        {
            if (e.ItemIdentifier.Equals(File.Title.Id))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BPMString)));
            }
        }

        public bool CanMove { get; set; }

        public string DisplayName
        {
            get
            {
                // Silence entries show only the number and title, with no artist.
                if (File.Title.Type == TitleType.Silence)
                {
                    try
                    {
                        // Example: TitleNo 3 and TitleName "03 Intro" give prefix "03  " and
                        // nrPrefix "03 ", the title becomes "Intro" and the result is "03  Intro".
                        if (IncludeTitleNumbersInDisplayName && File.TitleNo > 0)
                        {
                            string prefix = File.TitleNo.ToString("D2") + "  ";
                        
                            string title = File.Title.TitleName ?? "";
                            string nrPrefix = File.TitleNo.ToString("D2") + " ";
                            if (title.IndexOf(nrPrefix) == 0)
                            {
                                title = title.Replace(nrPrefix, "");
                            }
                            
                            return prefix + title;
                        }
                        else
                        {
                            return File.Title.TitleName;
                        }
                    }
                    catch
                    {
                        // ignored
                    }
                    
                    return "n/a";
                }
                
                // Other entries strip the number taken from Title.TitleNo but prefix the one from
                // File.TitleNo; for example Title.TitleNo 5, TitleName "05 Song", Artist "A" and
                // File.TitleNo 2 give "02  A - Song".
                try
                {
                    string title = File.Title.TitleName ?? "";
                    if (File.Title.TitleNo > 0)
                    {
                        string nrPrefix = File.Title.TitleNo.ToString("D2") + " ";
                        if (title.IndexOf(nrPrefix) == 0)
                        {
                            title = title.Replace(nrPrefix, "");
                        }
                    }
                    
                    if (IncludeTitleNumbersInDisplayName)
                    {
                        string prefix = File.TitleNo.ToString("D2") + "  ";
                        return prefix + File.Title.Artist + " - " + title;
                    }
                    else
                    {
                        return File.Title.Artist + " - " + title;
                    }
                }
                catch
                {
                    // ignored
                }
                
                return "n/a";
            }
        }

        public FormattedString FormattedDisplayName
        {
            get
            {
                // When tokens are set, a match in the title is tried before a match in the artist,
                // and only the first occurrence of that text gets the highlight color.
                if (HighlightedTokens == null)
                {
                    return DisplayName;
                }
                else
                {
                    var result = DisplayName;
                    var formattedString = new FormattedString();
                    
                    var highlightColor = Color.FromHex("#00ffc0");
                    var title = File.Title.TitleName ?? "";
                    var artist = File.Title.Artist ?? "";
                    
                    if (!string.IsNullOrEmpty(title) && Helpers.StringAdditions.StringWordMatchesAllTokens(title, HighlightedTokens))
                    {
                        // The raw TitleName is searched inside DisplayName, so a title whose
                        // number prefix was stripped is not found and the plain text is returned.
                        int index = result.IndexOf(title);
                        if (index < 0)
                        {
                            return result;
                        }
                        // Three spans cover the text before the match, the match itself in color,
                        // and the rest; the surrounding spans may be empty.
                        formattedString.Spans.Add(new Span() { Text = result.Substring(0, index) });
                        formattedString.Spans.Add(new Span() { Text = result.Substring(index, title.Length), TextColor = highlightColor});
                        formattedString.Spans.Add(new Span() { Text = result.Substring(index + title.Length, result.Length - (index + title.Length)) });
                    }
                    else if (!string.IsNullOrEmpty(artist) && Helpers.StringAdditions.StringWordMatchesAllTokens(artist, HighlightedTokens))
                    {
                        int index = result.IndexOf(artist);
                        if (index < 0)
                        {
                            return result;
                        }
                        formattedString.Spans.Add(new Span() { Text = result.Substring(0, index) });
                        formattedString.Spans.Add(new Span() { Text = result.Substring(index, artist.Length), TextColor = highlightColor});
                        formattedString.Spans.Add(new Span() { Text = result.Substring(index + artist.Length, result.Length - (index + artist.Length)) });
                    }
                    else
                    {
                        // A plain string converts to a FormattedString holding a single uncolored
                        // span.
                        formattedString = result;
                    }
                    
                    return formattedString;
                }
            }
        }

        public string[] HighlightedTokens
        {
            get => _highlightedTokens;
            set
            {
                _highlightedTokens = value;
                // Only FormattedDisplayName is announced, because DisplayName does not depend on
                // the tokens.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FormattedDisplayName)));
            }
        }

        public string BPMString
        {
            get
            {
                // The group id is null when MusicMixForFile finds no mix; the tempo is also looked
                // up by title id and source URI.
                var bpm = TempoManager.Instance.GetTargetTempo(MusicManager.Instance.MusicMixForFile(File)?.Group.Id, File.Title.Id,  File.SourceUri);
                // Zero or negative tempos show as an empty string.
                if (bpm <= 0)
                {
                    return "";
                }

                return bpm.ToString();
            }
        }

        public double Duration
        {
            get { return File.Title.Duration; }
        }

        public bool IsPlaying
        {
            get { return File.IsPlaying; }
        }
        
        public bool HasDefaultComment
        {
            get
            {
                // The async comment lookup runs on the thread pool and this getter blocks until it
                // finishes, so each binding read waits for the query.
                var comment = Task.Run(async () =>
                {
                    var comments = await MusicManager.Instance.MixFileGetComments(File);
                    // A comment with a null Position counts as the default comment.
                    return comments.FirstOrDefault(x => x.Position == null);
                }).GetAwaiter().GetResult();

                return comment != null;
            }
        }

        public bool IsChildOfAnyMymixxFolders
        {
            // True exactly when NumberOfMyMixxParentFolders would be above zero; both run the same
            // folder search.
            get { return MusicManager.Instance.MyMixxRootFolder.FoldersContainingTitleInPrivateMix(File.Title, true).Length > 0; }
        }

        public int NumberOfMyMixxParentFolders
        {
            get
            {
                return MusicManager.Instance.MyMixxRootFolder.FoldersContainingTitleInPrivateMix(File.Title, true).Length;
            }
        }

        public string TemplateName => null;

        /// <summary>
        /// Fixed row height of 40 unless a caller sets another value.
        /// </summary>
        public double? Height { get; set; } = 40;

        public void Dispose()
        {
            // The singletons keep references to these handlers, so without this removal a
            // discarded row would stay alive and keep raising PropertyChanged.
            PlayerManager.Instance.PlayingSongChangedEvent -= PlayingSongChangedEvent;
            TempoManager.Instance.TargetTempoChangedEvent -= TargetTempoChangedEvent;
            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
        }
    }
}
