using System;
using CalneZa.View;
using AlviRel.Localization;
using WowMusic.Resx;
using AlviRel.View.Web;
using AlviRel.ViewModel.DialogViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static AlviRel.ViewModel.StartViewModel;

namespace AlviRel.View.DialogViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MusicMixOptionsView : DSNavigationView
    {
        public MusicMixOptionsView()
        {
            InitializeComponent();
        }

        public void TitleEntry_Completed(object sender, EventArgs e)
        {
            (BindingContext as MusicMixOptionsViewModel)?.SaveNameCommand?.Execute(null);
        }

        public void Pen_Clicked(object sender, EventArgs e)
        {
            TitleEntry.Focus();
        }

        public void TitleEntry_TextChanged(object sender, EventArgs e)
        {
            (BindingContext as MusicMixOptionsViewModel)?.EntryNameTitleCommand?.Execute(null);
        }
    }
}
