/*
 * Connects a five-band equalizer UI to the shared WMMediaPlayer.Instance.EQSettings. Each band is
 * shown as a normalized 0–1 value and stored as a gain from -10 to +10. The getters read gains
 * back from the player settings, falling back to defaults when the settings are missing. Each band
 * command and the boost setter create the settings object if it is null, write one value, push the
 * result with UpdateEQSettings and then raise a property change. Reset replaces the whole settings
 * object with flat gains.
 */
using CalneZa.Model;
using System.Windows.Input;
using AlviRel.Model.WMMediaPlayer;
using Xamarin.Forms;

namespace AlviRel.ViewModel
{
    public class EqualizerViewModel : DSNavigationViewModel
    {
        /// <summary>
        /// Band center frequencies, indexed in the same order as Gain and the Band0–Band4 members.
        /// Every path that builds or edits settings assigns this same array to Frequencies.
        /// </summary>
        internal static double[] EQ_FREQUENCIES = new double[5]
        {
            50, //LOW
            200, //MID-LOW
            1000, //MID
            4000, //MID-HIGH
            10000 //HIGH
        };

        public ICommand Band0ValueChangedCommand { get; private set; }
        public ICommand Band1ValueChangedCommand { get; private set; }
        public ICommand Band2ValueChangedCommand { get; private set; }
        public ICommand Band3ValueChangedCommand { get; private set; }
        public ICommand Band4ValueChangedCommand { get; private set; }
        public ICommand ResetCommand { get; private set; }

        public EqualizerViewModel()
        {
            Band0ValueChangedCommand = new Command(Band0ValueChanged);
            Band1ValueChangedCommand = new Command(Band1ValueChanged);
            Band2ValueChangedCommand = new Command(Band2ValueChanged);
            Band3ValueChangedCommand = new Command(Band3ValueChanged);
            Band4ValueChangedCommand = new Command(Band4ValueChanged);
            ResetCommand = new Command(Reset);
        }

        /// <summary>
        /// Band values have no setter, so a UI change reaches the player only through the matching
        /// BandNValueChangedCommand.
        /// </summary>
        public double Band0Value
        {
            get
            {
                try
                {
                    // Maps gain -10..+10 to 0..1 with (gain + 10) / 20; for example, a gain of 4
                    // gives 14 / 20 = 0.7, and a gain of 0 gives 0.5. Any exception, such as null
                    // EQSettings, null Gain or a short array, is swallowed, and the flat position
                    // 0.5 is returned instead.
                    return (WMMediaPlayer.Instance.EQSettings.Gain[0] + 10) / 20d;
                }
                catch
                {
                }
                
                return 0.5;
            }
        }

        public double Band1Value
        {
            get
            {
                try
                {
                    // Same mapping as Band0Value, reading Gain[1].
                    return (WMMediaPlayer.Instance.EQSettings.Gain[1] + 10) / 20d;
                }
                catch
                {
                }

                return 0.5;
            }
        }

        public double Band2Value
        {
            get
            {
                try
                {
                    return (WMMediaPlayer.Instance.EQSettings.Gain[2] + 10) / 20d;
                }
                catch
                {
                }

                return 0.5;
            }
        }

        public double Band3Value
        {
            get
            {
                try
                {
                    // Same mapping as Band0Value, reading Gain[3].
                    return (WMMediaPlayer.Instance.EQSettings.Gain[3] + 10) / 20d;
                }
                catch
                {
                }

                return 0.5;
            }
        }

        public double Band4Value
        {
            get
            {
                try
                {
                    return (WMMediaPlayer.Instance.EQSettings.Gain[4] + 10) / 20d;
                }
                catch
                {
                }

                return 0.5;
            }
        }

        /// <summary>
        /// Reading returns false whenever the settings cannot be read.
        /// </summary>
        public bool BoostValue
        {
            get
            {
                try
                {
                    return WMMediaPlayer.Instance.EQSettings.Boost;
                }
                catch
                {
                }

                return false;
            }
            set
            {
                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    // When no settings exist yet, enabling boost also creates them with all five
                    // gains at 0.
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[5],
                        Boost = value
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Boost = value;
                }

                // The change only reaches the player once UpdateEQSettings is called, so it has to
                // follow the write.
                WMMediaPlayer.Instance.UpdateEQSettings();
            }
        }

        /// <summary>
        /// Inverse of Band0Value: value * 20 - 10, so 0.7 becomes 4 and 0.5 becomes 0. A parameter
        /// that is not a double is ignored. Values outside 0..1 are not clamped and give gains
        /// beyond ±10.
        /// </summary>
        private void Band0ValueChanged(object newValue)
        {
            if (newValue is double doubleValue)
            {
                doubleValue = (doubleValue * 20) - 10;

                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    // A fresh settings object starts with only this band set and the other four at
                    // 0.
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[] { doubleValue, 0, 0, 0, 0 }
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Frequencies = EQ_FREQUENCIES;

                    // A null Gain or one whose length is not 5 is replaced with five zeros, which
                    // discards any gains the other bands already held.
                    if (WMMediaPlayer.Instance.EQSettings.Gain?.Length != 5)
                        WMMediaPlayer.Instance.EQSettings.Gain = new double[5];

                    WMMediaPlayer.Instance.EQSettings.Gain[0] = doubleValue;
                }

                // The new gain is applied to the player before the binding is refreshed, so the
                // re-read value reflects what was stored.
                WMMediaPlayer.Instance.UpdateEQSettings();

                OnPropertyChanged(nameof(Band0Value));
            }
        }

        /// <summary>
        /// Same conversion and storage as Band0ValueChanged, writing Gain[1].
        /// </summary>
        private void Band1ValueChanged(object newValue)
        {
            if (newValue is double doubleValue)
            {
                doubleValue = (doubleValue * 20) - 10;

                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[] { 0, doubleValue, 0, 0, 0 }
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Frequencies = EQ_FREQUENCIES;

                    if (WMMediaPlayer.Instance.EQSettings.Gain?.Length != 5)
                        WMMediaPlayer.Instance.EQSettings.Gain = new double[5];

                    WMMediaPlayer.Instance.EQSettings.Gain[1] = doubleValue;
                }

                WMMediaPlayer.Instance.UpdateEQSettings();

                OnPropertyChanged(nameof(Band1Value));
            }
        }

        /// <summary>
        /// Same conversion and storage as Band0ValueChanged, writing Gain[2].
        /// </summary>
        private void Band2ValueChanged(object newValue)
        {
            if (newValue is double doubleValue)
            {
                doubleValue = (doubleValue * 20) - 10;

                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[] { 0, 0, doubleValue, 0, 0 }
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Frequencies = EQ_FREQUENCIES;

                    if (WMMediaPlayer.Instance.EQSettings.Gain?.Length != 5)
                        WMMediaPlayer.Instance.EQSettings.Gain = new double[5];

                    WMMediaPlayer.Instance.EQSettings.Gain[2] = doubleValue;
                }

                WMMediaPlayer.Instance.UpdateEQSettings();

                OnPropertyChanged(nameof(Band2Value));
            }
        }

        /// <summary>
        /// Same conversion and storage as Band0ValueChanged, writing Gain[3].
        /// </summary>
        private void Band3ValueChanged(object newValue)
        {
            if (newValue is double doubleValue)
            {
                doubleValue = (doubleValue * 20) - 10;

                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[] { 0, 0, 0, doubleValue, 0 }
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Frequencies = EQ_FREQUENCIES;

                    if (WMMediaPlayer.Instance.EQSettings.Gain?.Length != 5)
                        WMMediaPlayer.Instance.EQSettings.Gain = new double[5];

                    WMMediaPlayer.Instance.EQSettings.Gain[3] = doubleValue;
                }

                WMMediaPlayer.Instance.UpdateEQSettings();

                OnPropertyChanged(nameof(Band3Value));
            }
        }

        /// <summary>
        /// Same conversion and storage as Band0ValueChanged, writing Gain[4].
        /// </summary>
        private void Band4ValueChanged(object newValue)
        {
            if (newValue is double doubleValue)
            {
                doubleValue = (doubleValue * 20) - 10;

                if (WMMediaPlayer.Instance.EQSettings == null)
                {
                    WMMediaPlayer.Instance.EQSettings = new WMEQSettings
                    {
                        Frequencies = EQ_FREQUENCIES,
                        Gain = new double[] { 0, 0, 0, 0, doubleValue }
                    };
                }
                else
                {
                    WMMediaPlayer.Instance.EQSettings.Frequencies = EQ_FREQUENCIES;

                    if (WMMediaPlayer.Instance.EQSettings.Gain?.Length != 5)
                        WMMediaPlayer.Instance.EQSettings.Gain = new double[5];

                    WMMediaPlayer.Instance.EQSettings.Gain[4] = doubleValue;
                }

                WMMediaPlayer.Instance.UpdateEQSettings();

                OnPropertyChanged(nameof(Band4Value));
            }
        }

        /// <summary>
        /// Replaces the settings object rather than zeroing the old one. Boost is not set here, so
        /// it takes whatever default WMEQSettings gives it.
        /// </summary>
        private void Reset()
        {
            WMMediaPlayer.Instance.EQSettings = new WMEQSettings
            {
                Frequencies = EQ_FREQUENCIES,
                Gain = new double[5]
            };

            WMMediaPlayer.Instance.UpdateEQSettings();

            // Passing null raises a change for every property, so all five bands and BoostValue
            // are re-read.
            OnPropertyChanged(null);
        }
    }
}
