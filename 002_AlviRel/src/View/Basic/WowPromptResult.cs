using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WowMusic.Util;
using WowMusic.Bean;
using AlviRel.ViewModel;
using Acr.UserDialogs;

namespace AlviRel.View.Basic
{
    public class WowPromptResult
    {
        public string Text { get; set; }
        public string Action { get; set; }
    }
}
