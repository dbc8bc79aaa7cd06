// Stands in for the BASS audio libraries (bass, bass_fx, bassmix) and their .NET binding; it is not
// the real one. This part: bass_fx's tempo stream (a rate on its source's samples, pitch not kept),
// BPM detection that finds none, and the effect parameter classes the app fills.
using System;

namespace ManagedBass.Fx
{
    public delegate void BPMProgressProcedure(int Channel, float Percent, IntPtr User);

    public static class BassFx
    {
        /// <summary>A decoding tempo stream over a decoding channel; position and length are the source's.</summary>
        public static int TempoCreate(int Channel, BassFlags Flags)
        {
            var source = Bass.Get<Chan>(Channel);
            if (source == null) return Bass.Fail(Errors.Handle, 0);
            if ((source.Flags & BassFlags.Decode) == 0) return Bass.Fail(Errors.Decode, 0);
            if ((Flags & BassFlags.Decode) == 0) return Bass.Fail(Errors.NotAvailable, 0); // only decoding streams here
            return Bass.Add(new Chan { Freq = source.Freq, Chans = source.Chans, Flags = Flags, Source = source });
        }

        /// <summary>Always "no BPM found" (0); -1 for an unknown channel.</summary>
        public static float BPMDecodeGet(int Channel, double StartSec, double EndSec, int MinMaxBPM, BassFlags Flags, BPMProgressProcedure Procedure, IntPtr User = default)
        {
            return Bass.Get<Chan>(Channel) == null ? Bass.Fail(Errors.Handle, -1f) : Bass.Ok(0f);
        }
    }

    public class CompressorParameters : IEffectParameter
    {
        public float fGain;
        public float fRatio;
        public FXChannelFlags lChannel;
        public EffectType FXType => EffectType.Compressor;
    }

    public class PeakEQParameters : IEffectParameter
    {
        public int lBand;
        public float fBandwidth;
        public float fCenter;
        public float fGain;
        public FXChannelFlags lChannel;
        public EffectType FXType => EffectType.PeakEQ;
    }
}
