/*
 * Plain settings for one option or accessory button: text, font, colour and image, with slots for
 * both an Action and an ICommand.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace CalneZa.View
{
    [Preserve(AllMembers = true)]
    public class DSOptionItem
    {
        /// <summary>
        /// The defaults are size 17 and the colour scheme's button text colour; the other members
        /// start empty.
        /// </summary>
        public double FontSize { get; set; } = 17;
        public Color TextColor { get; set; } = DSColorScheme.DefaultButtonTextColor;
        public DSOptionItem()
        {
        }

        public string Title { get; set; }
        public string FontFamily { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public ImageSource Image { get; set; }
        public Action Selected { get; set; }
        public ICommand Command { get; set; }
    }
}
