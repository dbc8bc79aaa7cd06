// Stands in for the BASS audio libraries (bass, bass_fx, bassmix) and their .NET binding; it is not
// the real one. This part: bassmix's decoding mixer with one source, converted to the mixer's
// frequency and channels; with BassFlags.MixerEnd its data ends (-1, Errors.Ended) when the source's does.
namespace ManagedBass.Mix
{
    public static class BassMix
    {
        public static int CreateMixerStream(int Frequency, int Channels, BassFlags Flags)
        {
            if (Frequency <= 0 || Channels <= 0) return Bass.Fail(Errors.Parameter, 0);
            if ((Flags & BassFlags.Decode) == 0) return Bass.Fail(Errors.NotAvailable, 0); // only decoding streams here
            return Bass.Add(new Chan { Freq = Frequency, Chans = Channels, Flags = Flags, IsMixer = true });
        }

        public static bool MixerAddChannel(int Handle, int Channel, BassFlags Flags)
        {
            var mixer = Bass.Get<Chan>(Handle);
            var source = Bass.Get<Chan>(Channel);
            if (mixer == null || !mixer.IsMixer || source == null) return Bass.Fail(Errors.Handle, false);
            if ((source.Flags & BassFlags.Decode) == 0) return Bass.Fail(Errors.Decode, false);
            lock (Bass.L) { mixer.Source = source; mixer.Carry = 0; }
            return Bass.Ok(true);
        }

        /// <summary>Sets the position of a channel plugged into a mixer (the mixer starts afresh on it).</summary>
        public static bool ChannelSetPosition(int Handle, long Position, PositionFlags Mode = PositionFlags.Bytes)
        {
            lock (Bass.L)
            {
                var c = Bass.Get<Chan>(Handle);
                if (!Bass.ChannelSetPosition(Handle, Position, Mode)) return false;
                foreach (var m in Bass.AllChannels()) if (m.IsMixer && m.Source == c) m.Carry = 0;
                return true;
            }
        }
    }
}
