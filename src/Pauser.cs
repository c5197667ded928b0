/*
 * Blocks the process until a marker file in the output's diagnostics directory is deleted, when
 * the startup or exit pause option is enabled.
 */
using System.Threading;
using NiceIO;

namespace AlreTro
{
	static class Pauser
	{
		internal const string PauseFileName = "DeleteToResume.txt";
		const int FilePollInterval = 1000;

		internal static void StartupPauseIfEnabled()
		{
			if (!LinkerOptions.EnablePause)
				return;
			Pause();
		}

		internal static void ExitPauseIfEnabled()
		{
			if (!LinkerOptions.EnableExitPause)
				return;
			Pause();
		}

		internal static void Pause()
		{
			// Without an output path there is nowhere to put the marker, so no pause happens.
			if (LinkerOptions.Out == null)
				return;
			var pauseFile = LinkerOptions.Out.MakeAbsolute().Combine(UnityLinkContext.DiagnosticsDirectoryName, PauseFileName);
			pauseFile.DeleteIfExists();
			pauseFile.WriteAllText("AlreTro is paused.  Delete this file to resume execution.");
			System.Console.WriteLine($"AlreTro is paused.  To resume, delete {pauseFile}");
			// Polls every FilePollInterval milliseconds (1000), so execution can resume up to a
			// second after the file is deleted.
			while (pauseFile.FileExists())
			{
				Thread.Sleep(FilePollInterval);
			}
		}
	}
}
