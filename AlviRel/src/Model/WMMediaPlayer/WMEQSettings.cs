/*
 * Holds an equalizer setup as parallel frequency and gain arrays plus a boost flag, and reports
 * whether the gain curve is effectively flat.
 */
using ManagedBass;
using System;
using Xamarin.Forms;

namespace AlviRel.Model.WMMediaPlayer
{
    public class WMEQSettings
    {
        public bool Boost { get; set; }
        public double[] Frequencies { get; set; }
        public double[] Gain { get; set; }

        public bool IsLinearEQ
        {
            get
            {
                bool isLinear = true;

                // Flat means no gain magnitude exceeds 0.1; an empty Gain array counts as flat,
                // and a null one throws.
                foreach(var gain in Gain)
                {
                    if (Math.Abs(gain) > 0.1)
                    {
                        isLinear = false;
                        break;
                    }
                }

                return isLinear;
            }
        }
    }
}
