using System;
using System.IO;
using System.Threading.Tasks;
using AlviRel.Helpers;

namespace AlviRel.Services
{
	/// <summary>
	/// While started, writes a report file for an exception that crashes the app into its folder;
	/// CheckCrashReports hands the reports left by earlier crashes to the log and removes them.
	/// </summary>
	public class CrashTracer
	{
		public static CrashTracer SharedInstance { get; } = new CrashTracer();

		string _directory;

		public void Start(string directory)
		{
			Stop();
			_directory = directory;
			Directory.CreateDirectory(directory);
			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
		}

		public void Stop()
		{
			AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
		}

		public Task CheckCrashReports()
		{
			return Task.Run(() =>
			{
				foreach (var report in Directory.GetFiles(_directory, "*.txt"))
				{
					new Exception("Crash report " + Path.GetFileName(report) + ": " + File.ReadAllText(report)).LogException();
					File.Delete(report);
				}
			});
		}

		void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			File.WriteAllText(Path.Combine(_directory, DateTime.UtcNow.Ticks + ".txt"), e.ExceptionObject.ToString());
		}
	}
}
