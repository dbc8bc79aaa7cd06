/*
 * Carries a text string and an action string; both stay null until assigned.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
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
