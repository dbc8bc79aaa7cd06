/*
 * Serializable plain struct bundling the four values of one pitch-shift setting.
 */
using System;

namespace AlviRel.Model.WMMediaPlayer
{
    [Serializable]
    public struct PitchShiftParameters
    {
        public float fPitchShift;
        public float fSemitones;
        public long lFFTsize;
        public long lOsamp;
    }
}
