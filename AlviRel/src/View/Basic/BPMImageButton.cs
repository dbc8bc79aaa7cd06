using ManagedBass;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace AlviRel.View.Basic
{
    public class BPMImageButton : ImageButton
    {
        /// <summary>
        /// The BPM which was calculated by the last 5 clicks on the button
        /// </summary>
        public int CurrentBpm { get; set; }

        /// <summary>
        /// Times when the Button got clicked on
        /// </summary>
        List<DateTime> Times { get; set; } = new List<DateTime>();

        // Connect the button with the xaml binding command in view models where this button is being used
        public static readonly BindableProperty BpmTappedCommandProperty =
            BindableProperty.Create(propertyName: "BpmTappedCommand", returnType: typeof(object), declaringType: typeof(BPMImageButton));
        public System.Windows.Input.ICommand BpmTappedCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(BpmTappedCommandProperty); }
            set { SetValue(BpmTappedCommandProperty, value); }
        }

        /// <summary>
        /// Constructor
        /// We register a click event listener for ourself since we want to write some logic after we got a click
        /// </summary>
        public BPMImageButton()
        {
            this.Clicked += BPMImageButton_Clicked;
        }
        

        private void BPMImageButton_Clicked(object sender, EventArgs e)
        {
            DateTime current = DateTime.Now;
            
            Times.Add(current);

            if(Times.Count >= 5)
            {
                double TotalMinutes = 0;

                int startOffset = (Times.Count > 5 ? (Times.Count-4) : 1);

                for(int i = startOffset; i < Times.Count; i++)
                {
                    TotalMinutes += Times[i].Subtract(Times[i - 1]).TotalMinutes;
                }

                CurrentBpm = (int)(1 / (TotalMinutes / (Times.Count - startOffset)));
            }

            Device.StartTimer(TimeSpan.FromSeconds(2), () => {
                if(Times.Count > 0 && Times[Times.Count-1] == current)
                {
                    Times.Clear();
                    CurrentBpm = 0;
                }
                    
                return false;
            });

            
            BpmTappedCommand?.Execute(CurrentBpm);
        }
    }
}
