/*
 * Represents one playable track as a BASS chain: a decode stream feeds a BassFx tempo stream,
 * which feeds a 96000 Hz stereo float mixer that callers pull audio from through ReadIntoBuffer.
 * Construction enqueues a background scan on a queue shared by every instance; it measures leading
 * and trailing silence on a separate stream and stores the cut offsets. Rewind and the
 * CurrentPosition setter seek past the leading cut, and the reads stop output at the trailing one.
 * Prepare builds the chain lazily, Free, Rewind and the finalizer tear it down, and one lock
 * guards the handles. Durations and positions are in tempo-adjusted seconds after the cuts.
 */
using ManagedBass;
using ManagedBass.Fx;
using ManagedBass.Mix;
using System;
using System.Threading.Tasks;
using AlviRel.Helpers;

namespace AlviRel.Model.WMMediaPlayer
{
    public class WMMediaItem
    {
        /// <summary>
        /// Filled from the decode stream's info in Prepare, or set to 0 when the source fails to
        /// open; stays 2 until then.
        /// </summary>
        private int _sourceFreq;
        private int _sourceChannels = 2;

        /// <summary>
        /// Handles for the decode -&gt; tempo -&gt; mixer stages; 0 means the stage does not exist,
        /// and IsPrepared needs all three.
        /// </summary>
        private int _decodeStream;
        private int _tempoStream;
        private int _mixStream;
        /// <summary>
        /// Taken by Prepare, Free, Rewind, the reads, the position setter and the background
        /// silence scan; Prepare re-enters it through the handle getters, which Monitor allows.
        /// </summary>
        private Object _lock = new Object();

        /// <summary>
        /// Playback rate multiplier where 1 is normal speed; the Tempo setter converts it to BASS
        /// percent.
        /// </summary>
        private double _tempo = 1;

        /// <summary>
        /// -1 marks "unset", so BaseBPM falls back to OriginalBPM for any value that is not
        /// positive.
        /// </summary>
        private int _baseBpm = -1;

        public bool ShouldCalculateMissingBPM { get; set; } = true;

        /// <summary>
        /// The silence scan starts without being awaited, so the cut values read 0 until it
        /// finishes.
        /// </summary>
        public WMMediaItem(Uri uri)
        {
            Source = uri;

            AnalyzeSilence();
        }

        public string DisplayName { get; set; }

        public string DisplayNameShort { get; set; }

        public string Identifier { get; set; }

        public Uri Source { get; }

        /// <summary>
        /// Counts 32-bit float values delivered (bytes / 4), summed over both channels; Prepare,
        /// Free and Rewind reset it.
        /// </summary>
        public long PlayedSamples { get; set; }

        public double SecondsCutFromStart { get; private set; }
        public double SecondsCutFromEnd { get; private set; }

        /// <summary>
        /// Seconds within the source stream; LastSoundPositionInBaseStream stays 0 until a scan
        /// opens the source, which disables end trimming in the reads.
        /// </summary>
        private double FirstSoundPositionInBaseStream { get; set; }

        private double LastSoundPositionInBaseStream { get; set; }

        static TaskQueue SilenceQueue { get; } = new TaskQueue();

        /// <summary>
        /// async void means the caller cannot await completion or observe exceptions from the scan.
        /// </summary>
        public virtual async void AnalyzeSilence()
        {
            await SilenceQueue.Enqueue(() =>
            {
                return Task.Run(() =>
                {
                    int silenceAnalyzeStream = 0;

                    if (Source.IsFile)
                    {
                        // Opens its own float decoding stream so scanning never moves the playback
                        // decode position; Prescan gives an exact length to seek to the tail.
                        silenceAnalyzeStream = ManagedBass.Bass.CreateStream(Source.FullPath(), 0, 0, BassFlags.Unicode | BassFlags.Decode | BassFlags.Prescan | BassFlags.Float);
                    }
                    else
                    {
                        silenceAnalyzeStream = BassHelpers.StreamCreateUrlSL(Source.AbsoluteUri, 0, BassFlags.Unicode | BassFlags.Decode | BassFlags.Prescan | BassFlags.Float, null, IntPtr.Zero);
                    }

                    // If the stream failed to open, no cut values change and only the StreamFree
                    // below runs, with handle 0.
                    if (silenceAnalyzeStream != 0)
                    {
                        int bufferSize = 32000;
                        long analyzeLength = ManagedBass.Bass.ChannelGetLength(silenceAnalyzeStream);
                        // Byte length divided by 4 bytes per float and 2 channels; e.g. 3,528,000
                        // bytes gives 441,000 frames.
                        long analyzeSamples = analyzeLength / 4 / 2;
                        double analyzeSeconds = ManagedBass.Bass.ChannelBytes2Seconds(silenceAnalyzeStream, analyzeLength);

                        // Added to the start position and subtracted from the end position; at 0
                        // it leaves both unchanged.
                        double startGap = 0;                        

                        // Defaults mean no trimming, but the end point is the full length, so
                        // tracks longer than 10 s still pass the end check in the reads.
                        FirstSoundPositionInBaseStream = 0;
                        LastSoundPositionInBaseStream = analyzeSeconds;

                        SecondsCutFromStart = 0;
                        SecondsCutFromEnd = 0;

                        // Only tracks longer than 60 s are trimmed; shorter ones keep zero cuts.
                        if (analyzeSeconds > 60)
                        {
							float[] data = new float[bufferSize];
							// Reads only the first 32000 floats (128000 bytes), about 0.36 s of
							// 44100 Hz stereo, so silence longer than that window is not cut.
							int read = ManagedBass.Bass.ChannelGetData(silenceAnalyzeStream, data, bufferSize * 4);
							// Sums four consecutive floats per step against 0.1; the bound keeps
							// data[i + 3] inside the array.
							for (int i = 0; i < data.Length - 4; i += 4)
                            {
                                var abs = Math.Abs(data[i]) + Math.Abs(data[i + 1]) + Math.Abs(data[i + 2]) + Math.Abs(data[i + 3]);
                                if (abs > 0.1)
                                {
                                    // i * 4 turns a float index into a byte offset; e.g. i = 8000
                                    // gives 32000 bytes, about 0.09 s at 44100 Hz stereo float.
                                    FirstSoundPositionInBaseStream = ManagedBass.Bass.ChannelBytes2Seconds(silenceAnalyzeStream, i * 4) + startGap;
                                    SecondsCutFromStart = FirstSoundPositionInBaseStream;
                                    break;
                                }
							}

							data = new float[bufferSize];
							// Seeks to the last 128000 bytes so the tail window can be scanned
							// backwards.
							bool setPosition = ManagedBass.Bass.ChannelSetPosition(silenceAnalyzeStream, analyzeLength - bufferSize * 4);
							read = ManagedBass.Bass.ChannelGetData(silenceAnalyzeStream, data, bufferSize * 4);
							for (int i = data.Length - 4; i >= 4; i -= 4)
                            {
                                var abs = Math.Abs(data[i]) + Math.Abs(data[i + 1]) + Math.Abs(data[i + 2]) + Math.Abs(data[i + 3]);
                                // The end threshold (0.25) is stricter than the start one, so
                                // quiet fade-outs count as silence.
                                if (abs > 0.25)
                                {
                                    // Maps the index back to a byte offset from the stream end;
                                    // e.g. i = 31996 is 4 floats from the end, so analyzeLength -
                                    // 16 bytes.
                                    LastSoundPositionInBaseStream = ManagedBass.Bass.ChannelBytes2Seconds(silenceAnalyzeStream, analyzeLength - (data.Length - i) * 4) - startGap;
                                    SecondsCutFromEnd = analyzeSeconds - LastSoundPositionInBaseStream;
                                    break;
                                }
                            }

                            lock (_lock)
                            {
                                // If playback was prepared before the scan finished and has not
                                // advanced, jump the decode stream to the new start cut.
                                if (IsPrepared && ManagedBass.Bass.ChannelGetPosition(DecodeStreamHandle) == 0)
                                {
                                    ManagedBass.Bass.ChannelSetPosition(DecodeStreamHandle, ManagedBass.Bass.ChannelSeconds2Bytes(DecodeStreamHandle, SecondsCutFromStart));
                                }
                            }
                        }
                    }

                    // Runs even when the stream failed to open and the handle is 0.
                    ManagedBass.Bass.StreamFree(silenceAnalyzeStream);
                });
            });
        }

        /* Public */
        public virtual void Prepare()
        {
            // Builds only the missing stages, so a repeat call is cheap and a partial chain gets
            // completed.
            lock (_lock)
            {
                if (_decodeStream == 0)
                {
                    // Normal init
                    if (Source.IsFile)
                    {
                        _decodeStream = ManagedBass.Bass.CreateStream(Source.FullPath(), 0, 0, BassFlags.Prescan | BassFlags.Decode);
                    }
                    else
                    {
                        _decodeStream = BassHelpers.StreamCreateUrlSL(Source.AbsoluteUri, 0, BassFlags.Unicode | BassFlags.Decode | BassFlags.Prescan, null, IntPtr.Zero);
                    }

                    // On failure IsPrepared stays false, so each later handle access or read calls
                    // Prepare again and retries the open.
                    if (_decodeStream == 0)
                    {
                        var er = ManagedBass.Bass.LastError;
                        var txt = er.ToString();
                        _sourceFreq = 0;
                        _sourceChannels = 0;
                    }
                    else
                    {
                        var info = ManagedBass.Bass.ChannelGetInfo(_decodeStream);
                        _sourceFreq = info.Frequency;
                        _sourceChannels = info.Channels;
                    }
                }

                if (_decodeStream != 0 && _tempoStream == 0)
                {
                    // Tempo init
                    _tempoStream = BassFx.TempoCreate(_decodeStream, BassFlags.Decode | BassFlags.FxTempoAlgorithmShannon | BassFlags.Float);
                }

                if (_tempoStream != 0 && _mixStream == 0)
                {
                    // Mixer init
                    _mixStream = BassMix.CreateMixerStream(96000, 2, BassFlags.Float | BassFlags.Decode | BassFlags.MixerEnd);
                    BassMix.MixerAddChannel(_mixStream, _tempoStream, BassFlags.MixerChanDownMix | BassFlags.MixerChanNoRampin);
                }

                PlayedSamples = 0;
            }

            // Reassigning pushes the stored rate into a newly created tempo stream, which would
            // otherwise play at normal speed.
            Tempo = Tempo;
        }

        /// <summary>
        /// Releases from the end of the chain back to its source, since each stage reads from the
        /// one before it.
        /// </summary>
        public virtual void Free()
        {
            lock (_lock)
            {
                if (_mixStream != 0)
                {
                    ManagedBass.Bass.StreamFree(_mixStream);
                    _mixStream = 0;
                }

                if (_tempoStream != 0)
                {
                    ManagedBass.Bass.StreamFree(_tempoStream);
                    _tempoStream = 0;
                }

                if (_decodeStream != 0)
                {
                    ManagedBass.Bass.StreamFree(_decodeStream);
                    _decodeStream = 0;
                }

                PlayedSamples = 0;
            }
        }

        /// <summary>
        /// Frees the BASS handles if the item is collected while prepared; this runs on the
        /// finalizer thread and takes the lock.
        /// </summary>
        ~WMMediaItem()
        {
            if (IsPrepared)
            {
                Free();
            }
        }

        /// <summary>
        /// Drops the tempo and mixer stages but keeps the decoded source, then seeks it to the
        /// start cut.
        /// </summary>
        public virtual void Rewind()
        {
            lock (_lock)
            {
                if (_mixStream != 0)
                {
                    ManagedBass.Bass.StreamFree(_mixStream);
                    _mixStream = 0;
                }

                if (_tempoStream != 0)
                {
                    ManagedBass.Bass.StreamFree(_tempoStream);
                    _tempoStream = 0;
                }

                // With the tempo stage gone, IsPrepared is false, so this getter calls Prepare,
                // rebuilding tempo and mixer (or reopening the source) before the seek.
                if (DecodeStreamHandle != 0)
                {
                    ManagedBass.Bass.ChannelSetPosition(DecodeStreamHandle, ManagedBass.Bass.ChannelSeconds2Bytes(DecodeStreamHandle, SecondsCutFromStart));
                }

                PlayedSamples = 0;
            }
        }

        public virtual bool IsPrepared
        {
            get
            {
                return (_decodeStream != 0 && _mixStream != 0 && _tempoStream != 0);
            }
        }

        /// <summary>
        /// Each handle getter prepares lazily but can still return 0 when the source failed to
        /// open.
        /// </summary>
        private int DecodeStreamHandle
        {
            get
            {
                if (!IsPrepared)
                {
                    Prepare();
                }

                return _decodeStream;
            }
        }

        private int TempoStreamHandle
        {
            get
            {
                if (!IsPrepared)
                {
                    Prepare();
                }

                return _tempoStream;
            }
        }

        private int MixStreamHandle
        {
            get
            {
                if (!IsPrepared)
                {
                    Prepare();
                }

                return _mixStream;
            }
        }

        public double Tempo
        {
            get
            {
                return _tempo;
            }
            set
            {
                _tempo = value;

                if (IsPrepared)
                {
                    lock (_lock)
                    {
                        // Converts the multiplier to the BASS percent change: 1.25 gives 25, 0.8
                        // gives -20.
                        ManagedBass.Bass.ChannelSetAttribute(TempoStreamHandle, ChannelAttribute.Tempo, (float)(_tempo * 100.0 - 100));
                    }
                }
            }
        }

        public virtual int OriginalBPM { get; set; } = 0;

        /// <summary>
        /// Setting 0 or a negative value makes the getter return OriginalBPM.
        /// </summary>
        public int BaseBPM
        {
            get
            {
                if (_baseBpm > 0)
                {
                    return _baseBpm;
                }

                return OriginalBPM;
            }
            set
            {
                _baseBpm = value;
            }
        }

        public double BaseDuration { get; set; }

        public virtual double CurrentDuration
        {
            get
            {
                // Unprepared items estimate from BaseDuration; e.g. 200 s with cuts of 2 and 3 at
                // tempo 1.25 gives 195 / 1.25 = 156 s.
                if (BaseDuration > 0 && !IsPrepared)
                {
                    return (BaseDuration - SecondsCutFromStart - SecondsCutFromEnd) / Tempo;
                }


                if (IsPrepared)
                {
                    // Once prepared, the tempo stream's own length replaces BaseDuration in the
                    // same formula.
                    return (ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetLength(TempoStreamHandle)) - SecondsCutFromStart - SecondsCutFromEnd) / Tempo;

                }

                return 0;
            }
        }

        public virtual double CurrentPosition
        {
            get
            {
                if (IsPrepared)
                {
                    // E.g. tempo stream at 12 s, start cut 2, tempo 2 gives (12 - 2) / 2 = 5 s.
                    return (ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetPosition(TempoStreamHandle)) - SecondsCutFromStart) / Tempo;
                }

                return 0;
            }
            set
            {
                lock (_lock)
                {
                    if (IsPrepared)
                    {
                        // Inverts the getter (5 * 2 + 2 = 12 s); it uses the mixer's setter
                        // because the tempo stream is a mixer source. Nothing happens when
                        // unprepared.
                        BassMix.ChannelSetPosition(TempoStreamHandle, ManagedBass.Bass.ChannelSeconds2Bytes(TempoStreamHandle, value * Tempo + SecondsCutFromStart));
                    }
                }
            }
        }

        public double Remaining
        {
            get
            {
                return CurrentDuration - CurrentPosition;
            }
        }

        /// <summary>
        /// Pulls bytes from the mixer and samples the tempo position before and after, to detect
        /// crossing the last sound point; it returns -1 on error or past the end, and 0 if the
        /// chain cannot be built.
        /// </summary>
        public virtual int ReadIntoBuffer(IntPtr buffer, int length)
        {
            if (!IsPrepared)
            {
                Prepare();
            }

            if (IsPrepared)
            {
                lock (_lock)
                {
                    double prevPos = ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetPosition(TempoStreamHandle));
                    int read = ManagedBass.Bass.ChannelGetData(MixStreamHandle, buffer, length);
                    if (read < 0)
                    {
                        read = -1;
                    }
                    double pos = ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetPosition(TempoStreamHandle));

                    // End trimming applies only when the last sound point is beyond 10 s.
                    if (LastSoundPositionInBaseStream > 10)
                    {
                        if (prevPos > LastSoundPositionInBaseStream)
                        {
                            return -1;
                        }
                        else if (pos > LastSoundPositionInBaseStream)
                        {
                            // Fraction of this block that lies before the last sound; e.g. prevPos
                            // 100.0, pos 100.2, last 100.05 gives 0.25, so 8192 bytes become 2048.
                            double lessPart = (LastSoundPositionInBaseStream - prevPos) / (pos - prevPos);

                            if (lessPart > 0 && lessPart < 1)
                            {
                                read = (int)(read * lessPart);

                                // Rounds down to a whole stereo float frame (2 channels x 4
                                // bytes).
                                while (read % 8 != 0)
                                {
                                    read--;
                                }
                            }
                        }
                    }

                    // Integer division makes a -1 result add 0.
                    PlayedSamples += read / 4;

                    return read;
                }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Same logic as the pointer overload, reading into a managed float array; bytes is a byte
        /// count, not a float count.
        /// </summary>
        public virtual int ReadIntoBuffer(float[] buffer, int bytes)
        {
            if (!IsPrepared)
            {
                Prepare();
            }

            if (IsPrepared)
            {
                lock (_lock)
                {
                    double prevPos = ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetPosition(TempoStreamHandle));
                    int read = ManagedBass.Bass.ChannelGetData(MixStreamHandle, buffer, bytes);
                    if (read < 0)
                    {
                        read = -1;
                    }
                    double pos = ManagedBass.Bass.ChannelBytes2Seconds(TempoStreamHandle, ManagedBass.Bass.ChannelGetPosition(TempoStreamHandle));

                    if (LastSoundPositionInBaseStream > 10)
                    {
                        if (prevPos > LastSoundPositionInBaseStream)
                        {
                            return -1;
                        }
                        else if (pos > LastSoundPositionInBaseStream)
                        {
                            double lessPart = (LastSoundPositionInBaseStream - prevPos) / (pos - prevPos);

                            if (lessPart > 0 && lessPart < 1)
                            {
                                read = (int)(read * lessPart);

                                while (read % 8 != 0)
                                {
                                    read--;
                                }
                            }
                        }
                    }

                    PlayedSamples += read / 4;

                    return read;
                }
            }
            else
            {
                return 0;
            }
        }
    }
}
