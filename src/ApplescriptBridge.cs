using System.Diagnostics;

namespace QuickMailer
{
	/// <summary>
	/// Runs AppleScripts with osascript, which reads the script from its standard input.
	/// </summary>
	public static class ApplescriptBridge
	{
		public static void FireScriptNoWait (string script)
		{
			Start (script, false).Dispose ();
		}

		/// <summary>
		/// Waits for the script to finish and returns what it printed, without the closing newline.
		/// </summary>
		public static string FireScriptAndWaitForAnswer (string script)
		{
			using (var process = Start (script, true)) {
				string answer = process.StandardOutput.ReadToEnd ();
				process.WaitForExit ();
				return answer.Trim ();
			}
		}

		static Process Start (string script, bool readAnswer)
		{
			var process = Process.Start (new ProcessStartInfo ("osascript") {
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = readAnswer
			});
			process.StandardInput.Write (script);
			process.StandardInput.Close ();
			return process;
		}
	}
}
