/*
 * Shows a string as a label whose words are separate spans, with the word at one position
 * emphasized. Setting WowText, Emphasize or BoldFontFamily, whether in code or through a binding,
 * runs RefreshWowText, which rebuilds FormattedText from scratch. Changes to TextColor, FontFamily
 * or FontSize also trigger a rebuild.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace AlviRel.View.Basic
{
    public class WowLabel : Label
    {
        public static readonly BindableProperty WowTextProperty =
            BindableProperty.Create(
                propertyName: "WowText",
                returnType: typeof(string),
                propertyChanged: HandleWowTextChanged,
                declaringType: typeof(WowLabel),
                defaultBindingMode: BindingMode.TwoWay
            );

        /// <summary>
        /// Zero-based index of the word to emphasize; the default of 1 picks the second word, and a
        /// value outside the word range emphasizes none.
        /// </summary>
        public static readonly BindableProperty EmphasizeProperty =
            BindableProperty.Create(
                propertyName: "Emphasize",
                returnType: typeof(int),
                propertyChanged: HandleEmphasizeChanged,
                declaringType: typeof(WowLabel),
                defaultValue: 1,
                defaultBindingMode: BindingMode.TwoWay
            );

        public static readonly BindableProperty BoldFontFamilyProperty =
            BindableProperty.Create(
                propertyName: "BoldFontFamily",
                returnType: typeof(string),
                propertyChanged: HandleBoldFontFamilyChanged,
                declaringType: typeof(WowLabel),
                defaultBindingMode: BindingMode.TwoWay
            );


        public string WowText
        {
            get => (string)GetValue(WowTextProperty);
            set
            {
                SetValue(WowTextProperty, value);
                RefreshWowText();
            }
        }
        
        /// <summary>
        /// Runs when the bindable value changes, for instance from a binding, and passes it to the
        /// WowText setter so that RefreshWowText runs; the setter's SetValue stores the same value
        /// again.
        /// </summary>
        public static void HandleWowTextChanged(BindableObject bindable, Object oldValue, Object newValue)
        {

            // Set the BindableProperty
            var self = (WowLabel)bindable;
            self.WowText = newValue != null ? newValue.ToString() : null;
        }

        public int Emphasize
        {
            get => (int)GetValue(EmphasizeProperty);
            set
            {
                SetValue(EmphasizeProperty, value);
                RefreshWowText();
            }
        }
        
        public static void HandleEmphasizeChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            // Set the BindableProperty
            var self = (WowLabel)bindable;
            self.Emphasize = (int)newValue;
        }
        
        public string BoldFontFamily
        {
            get => (string)GetValue(BoldFontFamilyProperty);
            set
            {
                SetValue(BoldFontFamilyProperty, value);
                RefreshWowText();
            }
        }
        
        public static void HandleBoldFontFamilyChanged(BindableObject bindable, Object oldValue, Object newValue)
        {
            // Set the BindableProperty
            var self = (WowLabel)bindable;
            self.BoldFontFamily = newValue?.ToString();
        }

        /// <summary>
        /// Each span holds its own copy of color, font family and size, so a change to any of these
        /// on the label must rebuild the spans.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName!.Equals("TextColor") || propertyName!.Equals("FontFamily") || propertyName!.Equals("FontSize"))
            {
                RefreshWowText();
            }
        }
        
        private void RefreshWowText()
        {
            // Cleared first so that an empty or null WowText leaves the label with no formatted
            // text.
            FormattedText = null;
            if(string.IsNullOrEmpty(WowText)){return;}
                
            // Splitting on single spaces keeps empty entries for repeated spaces, and those
            // entries still count toward the Emphasize index.
            var words = WowText.Split(' ');
            var formattedString = new FormattedString();
            
            for (var i = 0; i < words.Length; i++)
            {
                var span = new Span
                {
                    Text = (i == 0 ? "" : " ") + words[i],
                    ForegroundColor = TextColor,
                    FontFamily = FontFamily,
                    FontAttributes = FontAttributes.None,
                    FontSize = FontSize
                };

                if (i == Emphasize)
                {
                    // A bold font family, when set, replaces the bold attribute rather than adding
                    // to it.
                    if (BoldFontFamily != null)
                    {
                        span.FontFamily = BoldFontFamily;
                    }
                    else
                    {
                        span.FontAttributes = FontAttributes.Bold;
                    }
                }

                formattedString.Spans.Add(span);
            }

            FormattedText = formattedString;
        }
    }
}
