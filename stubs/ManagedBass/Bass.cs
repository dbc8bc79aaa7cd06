// Stands in for the BASS audio libraries (bass, bass_fx, bassmix) and their .NET binding; it is not
// the real one. Only what the app calls: MP3 files decoded with NLayer into float samples, tempo and
// mixer streams over them, and an output "device" without sound: a thread that, by the wall clock,
// asks each playing user stream (StreamProcedure) for the samples that would have been played.
// Every position and length in bytes counts 4 bytes per sample and channel (float data).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using NLayer;

namespace ManagedBass
{
    [Flags]
    public enum BassFlags
    {
        Default = 0, Byte = 1, Float = 2, Decode = 4, Prescan = 8, Unicode = 16,
        FxTempoAlgorithmShannon = 32, MixerEnd = 64, MixerChanDownMix = 128, MixerChanNoRampin = 256
    }

    public enum PositionFlags { Bytes = 0 }

    public enum ChannelAttribute { Tempo = 1 }

    public enum EffectType { Compressor = 1, PeakEQ = 2 }

    [Flags]
    public enum FXChannelFlags { All = -1 }

    public enum DeviceInitFlags { Default = 0 }

    public enum Configuration { UpdatePeriod = 1, PlaybackBufferLength = 2, IOSMixAudio = 3 }

    public enum Errors
    {
        OK = 0, FileOpen, Handle, Position, Init, Already, Parameter, Type, NotAvailable, Decode,
        FileFormat, Ended
    }

    public struct ChannelInfo
    {
        public int Frequency;
        public int Channels;
    }

    public interface IEffectParameter
    {
        EffectType FXType { get; }
    }

    public delegate int StreamProcedure(int Handle, IntPtr Buffer, int Length, IntPtr User);

    public delegate void DownloadProcedure(IntPtr Buffer, int Length, IntPtr User);

    /// <summary>A stream: an MP3 file, a tempo or mixer stream over a source, or a user stream.</summary>
    internal sealed class Chan
    {
        public int Freq, Chans;
        public BassFlags Flags;
        public MpegFile Mp3;          // file stream
        public long Pos;              // file: frames read; mixer/user: frames given out
        public Chan Source;           // tempo or mixer: where the samples come from
        public bool IsMixer;
        public double Rate = 1, Carry; // tempo rate; fraction of a source frame carried over
        public StreamProcedure Proc;  // user stream
        public IntPtr User;
        public bool Playing, Freed;
        public double Clock;          // seconds played by the output
        public bool IsTempo => Source != null && !IsMixer;
    }

    internal sealed class Effect
    {
        public EffectType Type;
        public Chan Channel;
        public readonly Dictionary<int, IEffectParameter> Stored = new Dictionary<int, IEffectParameter>();
    }

    public static class Bass
    {
        internal static readonly object L = new object();
        static readonly Dictionary<int, object> Handles = new Dictionary<int, object>();
        static int _next;
        static bool _init, _started;
        static int _updatePeriod = 100;
        static Thread _output;

        [ThreadStatic] static Errors _lastError;
        public static Errors LastError => _lastError;

        internal static T Fail<T>(Errors e, T result) { _lastError = e; return result; }
        internal static T Ok<T>(T result) { _lastError = Errors.OK; return result; }

        internal static int Add(object o) { lock (L) { Handles[++_next] = o; _lastError = Errors.OK; return _next; } }
        internal static T Get<T>(int handle) where T : class { lock (L) return Handles.TryGetValue(handle, out var o) ? o as T : null; }

        internal static List<Chan> AllChannels() { var all = new List<Chan>(); lock (L) foreach (var o in Handles.Values) if (o is Chan c) all.Add(c); return all; }

        // ---- device ----
        public static bool Init(int Device = -1, int Frequency = 44100, DeviceInitFlags Flags = DeviceInitFlags.Default, IntPtr Win = default, IntPtr ClsID = default)
        {
            lock (L)
            {
                if (_init) return Fail(Errors.Already, false);
                if (Device < -1 || Frequency <= 0) return Fail(Errors.Parameter, false);
                _init = _started = true;
                if (_output == null) { _output = new Thread(Output) { IsBackground = true, Name = "BASS output stand-in" }; _output.Start(); }
                return Ok(true);
            }
        }

        public static bool Configure(Configuration Option, bool NewValue) => Configure(Option, NewValue ? 1 : 0);

        public static bool Configure(Configuration Option, int NewValue)
        {
            if (!Enum.IsDefined(typeof(Configuration), Option)) return Fail(Errors.Parameter, false);
            if (Option == Configuration.UpdatePeriod) _updatePeriod = NewValue;
            return Ok(true);
        }

        public static bool Start() => Run(true);
        public static bool Pause() => Run(false);
        static bool Run(bool on) { lock (L) { if (!_init) return Fail(Errors.Init, false); _started = on; return Ok(true); } }

        // The output: every update period, each playing user stream is asked for the samples its clock has
        // passed since the last round; its clock runs only while the output is started (Start/Pause).
        static void Output()
        {
            var watch = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                Thread.Sleep(Math.Max(5, Math.Min(100, _updatePeriod)));
                var due = new List<(int, Chan, int)>();
                lock (L)
                {
                    double now = watch.Elapsed.TotalSeconds, dt = Math.Min(1, now - last);
                    last = now;
                    if (!_started) continue;
                    foreach (var kv in Handles)
                    {
                        if (!(kv.Value is Chan c) || !c.Playing) continue;
                        c.Clock += dt;
                        long frames = (long)(c.Clock * c.Freq) - c.Pos;
                        if (frames <= 0) continue;
                        c.Pos += frames;
                        due.Add((kv.Key, c, (int)frames * c.Chans * 4));
                    }
                }
                foreach (var (handle, c, bytes) in due)
                {
                    var buffer = Marshal.AllocHGlobal(bytes);
                    try { c.Proc(handle, buffer, bytes, c.User); }
                    catch (Exception e) { Console.Error.WriteLine("StreamProcedure failed: " + e); }
                    finally { Marshal.FreeHGlobal(buffer); }
                }
            }
        }

        // ---- streams ----
        public static int CreateStream(string File, long Offset = 0, long Length = 0, BassFlags Flags = BassFlags.Default)
        {
            if (!System.IO.File.Exists(File)) return Fail(Errors.FileOpen, 0);
            try { return Open(new MpegFile(File), Flags); }
            catch (Exception) { return Fail(Errors.FileFormat, 0); }
        }

        /// <summary>URL stream: the whole file is fetched first, then decoded like a file.</summary>
        public static int CreateStream(string Url, int Offset, BassFlags Flags, DownloadProcedure Procedure, IntPtr User)
        {
            byte[] data;
            try { using (var http = new HttpClient()) data = http.GetByteArrayAsync(Url).GetAwaiter().GetResult(); }
            catch (Exception) { return Fail(Errors.FileOpen, 0); }
            try { return Open(new MpegFile(new MemoryStream(data)), Flags); }
            catch (Exception) { return Fail(Errors.FileFormat, 0); }
        }

        static int Open(MpegFile mp3, BassFlags flags)
        {
            if ((flags & BassFlags.Decode) == 0) { mp3.Dispose(); return Fail(Errors.NotAvailable, 0); } // only decoding streams here
            return Add(new Chan { Freq = mp3.SampleRate, Chans = mp3.Channels, Flags = flags, Mp3 = mp3 });
        }

        public static int CreateStream(int Frequency, int Channels, BassFlags Flags, StreamProcedure Procedure, IntPtr User = default)
        {
            if (Frequency <= 0 || Channels <= 0 || Procedure == null) return Fail(Errors.Parameter, 0);
            lock (L) if (!_init && (Flags & BassFlags.Decode) == 0) return Fail(Errors.Init, 0);
            return Add(new Chan { Freq = Frequency, Chans = Channels, Flags = Flags, Proc = Procedure, User = User });
        }

        public static bool StreamFree(int Handle)
        {
            lock (L)
            {
                if (!(Get<object>(Handle) is Chan c)) return Fail(Errors.Handle, false);
                c.Freed = true;
                c.Playing = false;
                c.Mp3?.Dispose();
                var gone = new List<int> { Handle };
                foreach (var kv in Handles) if (kv.Value is Effect fx && fx.Channel == c) gone.Add(kv.Key);
                foreach (var h in gone) Handles.Remove(h);
                return Ok(true);
            }
        }

        public static bool ChannelPlay(int Handle, bool Restart = false)
        {
            var c = Get<Chan>(Handle);
            if (c == null) return Fail(Errors.Handle, false);
            if (c.Proc == null || (c.Flags & BassFlags.Decode) != 0) return Fail(Errors.Decode, false);
            lock (L) c.Playing = true;
            return Ok(true);
        }

        public static ChannelInfo ChannelGetInfo(int Handle) =>
            Get<Chan>(Handle) is Chan c ? Ok(new ChannelInfo { Frequency = c.Freq, Channels = c.Chans }) : Fail(Errors.Handle, default(ChannelInfo));

        // ---- positions (bytes: 4 per sample and channel) ----
        public static double ChannelBytes2Seconds(int Handle, long Position) =>
            Get<Chan>(Handle) is Chan c ? Ok((double)Position / (4L * c.Chans * c.Freq)) : Fail(Errors.Handle, -1.0);

        public static long ChannelSeconds2Bytes(int Handle, double Position) =>
            Get<Chan>(Handle) is Chan c ? Ok((long)(Position * c.Freq) * 4L * c.Chans) : Fail(Errors.Handle, -1L);

        public static long ChannelGetLength(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        {
            lock (L)
            {
                var c = Get<Chan>(Handle);
                if (c == null) return Fail(Errors.Handle, -1L);
                var file = c.IsTempo ? c.Source : c;
                if (file.Mp3 == null || file.Freed) return Fail(Errors.NotAvailable, -1L);
                return Ok(file.Mp3.Length / (4L * file.Chans) * 4L * c.Chans);
            }
        }

        public static long ChannelGetPosition(int Handle, PositionFlags Mode = PositionFlags.Bytes)
        {
            lock (L) return Get<Chan>(Handle) is Chan c ? Ok((c.IsTempo ? c.Source.Pos : c.Pos) * 4L * c.Chans) : Fail(Errors.Handle, -1L);
        }

        public static bool ChannelSetPosition(int Handle, long Position, PositionFlags Mode = PositionFlags.Bytes)
        {
            lock (L)
            {
                var c = Get<Chan>(Handle);
                if (c == null) return Fail(Errors.Handle, false);
                c.Carry = 0;
                var file = c.IsTempo ? c.Source : c;
                if (file.Mp3 == null || file.Freed) return Fail(Errors.NotAvailable, false);
                long frames = Position / (4L * c.Chans), length = file.Mp3.Length / (4L * file.Chans);
                if (frames < 0 || frames > length) return Fail(Errors.Position, false);
                file.Mp3.Position = frames * 4L * file.Chans; // lands on the start of an MP3 frame...
                file.Pos = file.Mp3.Position / (4L * file.Chans);
                if (frames > file.Pos) ReadFrames(file, new float[(frames - file.Pos) * file.Chans], (int)(frames - file.Pos)); // ...so read up to the sample
                return Ok(true);
            }
        }

        // ---- data ----
        public static int ChannelGetData(int Handle, float[] Buffer, int Length)
        {
            lock (L)
            {
                var c = Get<Chan>(Handle);
                if (c == null) return Fail(Errors.Handle, -1);
                if (c.Proc != null) return Fail(Errors.NotAvailable, -1);
                int frames = Math.Min(Length / 4, Buffer.Length) / c.Chans;
                int read = ReadFrames(c, Buffer, frames);
                if (c.IsMixer) c.Pos += read;
                if (read > 0 || frames == 0) return Ok(read * 4 * c.Chans);
                if (c.IsMixer && (c.Flags & BassFlags.MixerEnd) == 0)
                {
                    Array.Clear(Buffer, 0, frames * c.Chans); // a mixer without MixerEnd plays silence when its source is done
                    c.Pos += frames;
                    return Ok(frames * 4 * c.Chans);
                }
                return Fail(Errors.Ended, -1);
            }
        }

        public static int ChannelGetData(int Handle, IntPtr Buffer, int Length)
        {
            var data = new float[Math.Max(0, Length / 4)];
            int bytes = ChannelGetData(Handle, data, Length);
            if (bytes > 0) Marshal.Copy(data, 0, Buffer, bytes / 4);
            return bytes;
        }

        /// <summary>Reads up to <paramref name="frames"/> frames of <paramref name="c"/>; returns the frames read.</summary>
        internal static int ReadFrames(Chan c, float[] buffer, int frames)
        {
            if (c.Freed || frames <= 0) return 0;
            if (c.Mp3 != null)
            {
                int got = 0, n;
                while (got < frames && (n = c.Mp3.ReadSamples(buffer, got * c.Chans, (frames - got) * c.Chans)) > 0) got += n / c.Chans;
                c.Pos += got;
                return got;
            }
            if (c.Source == null) return 0;
            return Stretch(c, buffer, frames, c.IsMixer ? (double)c.Source.Freq / c.Freq : c.Rate);
        }

        // Takes `step` source frames per frame of c (tempo rate, or source/mixer frequency), nearest sample,
        // and maps the source's channels onto c's.
        static int Stretch(Chan c, float[] buffer, int frames, double step)
        {
            var s = c.Source;
            double exact = frames * step + c.Carry;
            int need = (int)exact;
            c.Carry = exact - need;
            if (need == 0) { Array.Clear(buffer, 0, frames * c.Chans); return frames; }
            var src = new float[need * s.Chans];
            int got = ReadFrames(s, src, need);
            int made = got == need ? frames : (int)((long)got * frames / need);
            for (int i = 0; i < made; i++)
            {
                int k = (int)((long)i * need / frames);
                for (int ch = 0; ch < c.Chans; ch++) buffer[i * c.Chans + ch] = src[k * s.Chans + ch % s.Chans];
            }
            return made;
        }

        public static bool ChannelSetAttribute(int Handle, ChannelAttribute Attribute, float Value)
        {
            lock (L)
            {
                var c = Get<Chan>(Handle);
                if (c == null) return Fail(Errors.Handle, false);
                if (Attribute != ChannelAttribute.Tempo || !c.IsTempo) return Fail(Errors.Type, false);
                if (Value <= -95 || float.IsNaN(Value)) return Fail(Errors.Parameter, false);
                c.Rate = 1 + Value / 100.0; // percent change: +10 = 10 % faster
                return Ok(true);
            }
        }

        // ---- effects: parameters are kept (per band for the EQ), the sound is not changed ----
        public static int ChannelSetFX(int Handle, EffectType Type, int Priority)
        {
            var c = Get<Chan>(Handle);
            if (c == null) return Fail(Errors.Handle, 0);
            if (!Enum.IsDefined(typeof(EffectType), Type)) return Fail(Errors.Parameter, 0);
            return Add(new Effect { Type = Type, Channel = c });
        }

        public static bool FXSetParameters(int Handle, IEffectParameter Parameters)
        {
            lock (L)
            {
                var fx = Get<Effect>(Handle);
                if (fx == null) return Fail(Errors.Handle, false);
                if (Parameters == null || Parameters.FXType != fx.Type) return Fail(Errors.Parameter, false);
                var copy = (IEffectParameter)Activator.CreateInstance(Parameters.GetType());
                CopyFields(Parameters, copy);
                fx.Stored[Key(Parameters)] = copy;
                return Ok(true);
            }
        }

        public static bool FXGetParameters(int Handle, IEffectParameter Parameters)
        {
            lock (L)
            {
                var fx = Get<Effect>(Handle);
                if (fx == null) return Fail(Errors.Handle, false);
                if (Parameters == null || Parameters.FXType != fx.Type) return Fail(Errors.Parameter, false);
                if (fx.Stored.TryGetValue(Key(Parameters), out var stored)) CopyFields(stored, Parameters);
                return Ok(true);
            }
        }

        static int Key(IEffectParameter p) => p is ManagedBass.Fx.PeakEQParameters eq ? eq.lBand : 0;

        static void CopyFields(object from, object to)
        {
            foreach (var f in from.GetType().GetFields()) f.SetValue(to, f.GetValue(from));
        }
    }
}
