/*
 * Wraps one music mix as a grouped list entry whose items are per-file view models, built on
 * demand and filtered by search tokens. The constructor subscribes to the static
 * MusicManager.Instance change event, and Dispose unsubscribes and disposes the children; without
 * Dispose, the manager's handler list keeps the entry alive. Change notifications are moved to the
 * main thread. A removal unloads the children. A file change reloads them only if they were
 * already loaded, then refreshes the bound display properties. Setting HighlightedTokens to a
 * non-null value reloads the children with that filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CalneZa.Model;
using AlviRel.Data;
using AlviRel.Data.Model;
using AlviRel.Helpers;

namespace AlviRel.ViewModel.CommonDataTemplates
{
    public class MusicMixTableEntryViewModel : DSObservableRangeCollection<MusicMixFileTableEntryViewModel>, IDisposable
    {
        public MusicMix Mix { get; private set; }

        public MusicMixTableEntryViewModel(MusicMix mix)
        {
            Mix = mix;
            MusicManager.Instance.MixesChangedEvent += MixesChangedEvent;
        }

        void MixesChangedEvent(object sender, MusicManager.MusicMixesChangedEventArgs e)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // Only events for this entry's own mix are handled; every entry receives every
                // manager event.
                if (e.Mix == Mix)
                {
                    if (e.Type == MusicManager.MusicMixesChangeType.Removed)
                    {
                        this.UnloadChildren();
                        return;
                    }
                    else if (e.Type == MusicManager.MusicMixesChangeType.FilesChanged)
                    { 
                        // Entries whose children were never loaded, or were unloaded, stay empty
                        // instead of being filled by a file change.
                        if (Count > 0)
                        {
                            this.LoadChildren(HighlightedTokens);
                        }

                        // some props
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                        this.OnPropertyChanged(new PropertyChangedEventArgs("FormattedName"));
                        this.OnPropertyChanged(new PropertyChangedEventArgs("Artwork"));
                        this.OnPropertyChanged(new PropertyChangedEventArgs("HasComment"));
                    }
                }
            });
        }

        public Xamarin.Forms.ImageSource Artwork
        {
            get
            {
                return ArtworkManager.GetMusicMixArtwork(Mix);
            }
        }

        public string Name
        {
            get
            {
                return Mix.Name;
            }
        }

        public Xamarin.Forms.FormattedString FormattedName
        {
            get
            {
                // With no tokens, the mix name string is returned directly and converted to a
                // FormattedString.
                if (HighlightedTokens == null)
                {
                    return Mix.Name;
                }

                var retVal = new Xamarin.Forms.FormattedString();
                // The whole name becomes one span, coloured as a match when any word in it matches
                // any token.
                retVal.Spans.Add(new Xamarin.Forms.Span()
                {
                    Text = Mix.Name,
                    TextColor = StringAdditions.StringWordMatchesAnyTokens(Mix.Name, HighlightedTokens) ? Xamarin.Forms.Color.FromHex("#00ffc0") : Xamarin.Forms.Color.FromHex("#ffffff"),
                });

                return retVal;
            }
        }

        string[] _highlightedTokens;
        public string[] HighlightedTokens { 
            get => _highlightedTokens;
            set
            {
                _highlightedTokens = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("FormattedName"));
                // Assigning null refreshes the name but leaves the current children and their
                // filter in place.
                if (value != null)
                {
                    this.LoadChildren(value);
                }
            }
        }

        public string DownloadExpiresText
        {
            get
            {
                // A timestamp of zero or less means the mix does not expire, so there is no text.
                if (this.Mix.ValidUntilTimestamp > 0)
                {
                    string expirationString = "MixDeleteSoon".Translate();

                    // Integer division truncates. For example, 3.5 days left is 302400 seconds,
                    // which gives 3 and the "{days}" message. 1.9 days gives 1, and a past
                    // timestamp gives a negative value, and both keep the "delete soon" text.
                    long nominalDays = (this.Mix.ValidUntilTimestamp - DateTimeOffset.Now.ToUnixTimeSeconds()) / 60 / 60 / 24;
                    if (nominalDays > 1)
                    {
                        expirationString = "MixDeleteMessage".Translate().Replace("{days}", nominalDays.ToString());
                    }

                    return expirationString;
                }
                return null;
            }
        }

        public string BpmRangeString
        {
            get
            {
                // Metadata text wins over the computed range.
                if (Mix.BpmRangeFromMetadata != null)
                {
                    return Mix.BpmRangeFromMetadata + " BPM";
                }
                var bpmMin = this.Mix.BpmMin;
                var bpmMax = this.Mix.BpmMax;
                // For example, min 120 and max 128 gives "120 - 128 BPM", and 120 with 120 gives
                // "120 BPM". A zero on either side falls through to the translated no-BPM text.
                if (bpmMin > 0 && bpmMax > 0)
                {
                    if (bpmMin == bpmMax)
                    {
                        return $"{bpmMin} BPM";
                    }
                    return $"{bpmMin} - {bpmMax} BPM";
                }
                return "NoBpm".Translate();
            }
        }

        public double Duration  {
            get
            {
                return Mix.Duration;
            }
        }

        public void LoadChildren(string[] matchingTokens = null)
        {
            var currentItems = this.ToList();
            // Existing children are disposed before the new set is built, so they release their
            // own resources.
            currentItems.ForEach(x => x.Dispose());
            IEnumerable<MusicMixFileTableEntryViewModel> theItems = null;
            if (matchingTokens!=null && matchingTokens.Any())
            {
                // A file is kept when its artist or its title matches every token. Each child
                // still receives this entry's HighlightedTokens for highlighting, not the
                // matchingTokens argument.
                theItems = Mix.MusicFiles.Where(y => y.Title.Artist.StringWordMatchesAllTokens(matchingTokens) ||
                                                  y.Title.TitleName.StringWordMatchesAllTokens(matchingTokens))
                    .Select(x => new MusicMixFileTableEntryViewModel(x)
                    {
                        CanMove = true,
                        HighlightedTokens = this.HighlightedTokens
                    });
            }
            else
            {
                theItems = Mix.MusicFiles.Select(x => new MusicMixFileTableEntryViewModel(x)
                {
                    CanMove = true,
                    HighlightedTokens = this.HighlightedTokens
                });
            }


            this.ReplaceRange(theItems);
        }

        public void UnloadChildren()
        {
            if (Count > 0)
            {
                var currentItems = this.ToList();
                // The items leave the collection before they are disposed, so bound views drop
                // them first.
                this.Clear();
                currentItems.ForEach(x => x.Dispose());
            }
        }

        public bool HasComment {
            get
            {
                // A null Mix short-circuits the whole chain to null, which gives false.
                return !string.IsNullOrEmpty(this.Mix?.Group.UserComment);
            }
        }

        #region IDisposable implementation
        public void Dispose()
        {
            MusicManager.Instance.MixesChangedEvent -= MixesChangedEvent;
            this.UnloadChildren();
        }
        #endregion

    }
}
