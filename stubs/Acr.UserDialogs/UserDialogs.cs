// Stands in for Acr.UserDialogs; it is not the real one. Only what the app calls: a loading
// indicator, toasts and a text prompt. Loading messages and toasts are printed, toasts kept in a list;
// prompt answers come from a queue that the host or a test fills (empty queue: cancelled).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum InputType { Name, Number }

    public enum ToastPosition { Top, Bottom }

    public class PromptConfig
    {
        public InputType InputType { get; set; }
        public string CancelText { get; set; }
        public string OkText { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public Color? BackgroundColor { get; set; }
        public Color? MessageTextColor { get; set; }
        public ToastPosition Position { get; set; } = ToastPosition.Bottom;

        public ToastConfig SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
            return this;
        }

        public ToastConfig SetMessageTextColor(Color color)
        {
            MessageTextColor = color;
            return this;
        }

        public ToastConfig SetPosition(ToastPosition position)
        {
            Position = position;
            return this;
        }
    }

    public interface IUserDialogs
    {
        IDisposable Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true);
        void Toast(ToastConfig config);
        Task<PromptResult> PromptAsync(PromptConfig config);
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        /// <summary>The answers to the next prompts, in order.</summary>
        public static ConcurrentQueue<PromptResult> Answers { get; } = new ConcurrentQueue<PromptResult>();

        public static List<ToastConfig> Toasts { get; } = new List<ToastConfig>();

        public static void Init(object activity)
        {
        }

        public IDisposable Loading(string title = null, Action onCancel = null, string cancelText = null, bool show = true)
        {
            Console.WriteLine("loading: " + title);
            return new Hide();
        }

        public void Toast(ToastConfig config)
        {
            Console.WriteLine("toast: " + config.Message);
            lock (Toasts)
                Toasts.Add(config);
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            Console.WriteLine("prompt: " + config.Title + " " + config.Message);
            return Task.FromResult(Answers.TryDequeue(out var answer) ? answer : new PromptResult(false, ""));
        }

        sealed class Hide : IDisposable
        {
            public void Dispose() => Console.WriteLine("loading done");
        }
    }
}
