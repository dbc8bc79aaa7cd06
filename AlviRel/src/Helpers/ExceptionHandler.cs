using System;
using System.IO;
using System.Threading.Tasks;
using AlviRel.Model;
using CalneZa.View;
using Xamarin.Forms;

namespace AlviRel.Helpers
{
	/// <summary>
	/// Logs exceptions to the console and, with writeToLog, to a log file in LogDirectory when one is
	/// set. Between Start and Stop, unhandled and unobserved exceptions are logged too.
	/// </summary>
	public static class ExceptionHandler
	{
		public static string LogDirectory { get; set; }

		public static void LogException(this Exception ex, bool writeToLog = true)
		{
			Console.WriteLine(ex);
			if (writeToLog && LogDirectory != null)
			{
				try
				{
					Directory.CreateDirectory(LogDirectory);
					File.AppendAllText(Path.Combine(LogDirectory, "log.txt"), $"{DateTime.Now:u} {ex}{Environment.NewLine}");
				}
				catch (IOException e)
				{
					Console.WriteLine(e);
				}
			}
		}

		/// <summary>
		/// Tells the user of the problem (its text is the exception's type name, translated) and goes
		/// back a view when the exception asks for it.
		/// </summary>
		public static void HandleKnownIssue(WowException ex)
		{
			LogException(ex, false);
			Device.BeginInvokeOnMainThread(async () =>
			{
				await DSAlertView.ShowAlert(ex.GetType().Name.Translate());
				if (ex.NavigateBack)
				{
					DSAlertView.DefaultNavigationPage?.Container.Pop();
				}
			});
		}

		public static void Start()
		{
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
		}

		public static void Stop()
		{
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
			TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
		}

		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			(e.ExceptionObject as Exception)?.LogException();
		}

		static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			e.Exception.LogException();
		}
	}
}
