/*
 * Runs the processes the tests talk to: ProgramRun starts QuickMailer under mono with its own
 * HOME, the stubs folder first on PATH and libdarwin.so preloaded, and SmtpServer runs the Python
 * test server on a free or given port. ProgramRun gathers output and error lines into one queue
 * and writes input lines to the program. WaitFor moves queued lines into Output until one matches,
 * and Sync and Show build on it, so each line is seen by one wait only. The constructor returns
 * once the status icon is drawn, after answering the first-launch alert when an answer is given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace QuickMailer.Tests
{
	/// <summary>
	/// QuickMailer started as the README's start command starts it, with a HOME of its own, driven
	/// by the screen's input lines.
	/// </summary>
	sealed class ProgramRun : IDisposable
	{
		internal static readonly string Here = Path.GetDirectoryName (typeof (ProgramRun).Assembly.Location);
		// src's output, beside this one: tests/bin/<configuration>/net48.
		public static readonly string Bin = Path.GetFullPath (Path.Combine (Here, "../../../../src/bin", new DirectoryInfo (Here).Parent.Name, "net48"));
		readonly Process process;
		readonly BlockingCollection<string> lines = new BlockingCollection<string> ();
		public readonly List<string> Output = new List<string> ();
		public readonly string Home;

		public ProgramRun (string home = null, string firstLaunchAnswer = "No", params string [] defaults)
		{
			Home = home ?? NewFolder ();
			if (defaults.Length > 0)
				File.WriteAllLines (Library ("Preferences/QuickMailer.defaults"), defaults);
			var info = new ProcessStartInfo ("mono", Path.Combine (Bin, "QuickMailer.exe")) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			info.EnvironmentVariables ["HOME"] = Home;
			// Bin lies four folders below the top, so this puts the top's stubs folder ahead of
			// the system's folders on PATH.
			info.EnvironmentVariables ["PATH"] = Path.GetFullPath (Path.Combine (Bin, "../../../../stubs")) + ":" + Environment.GetEnvironmentVariable ("PATH");
			info.EnvironmentVariables ["LD_PRELOAD"] = Path.Combine (Bin, "libdarwin.so");
			process = Process.Start (info);
			process.OutputDataReceived += (s, e) => {
				if (e.Data != null)
					lines.Add (e.Data);
			};
			// Error lines are marked, so they can never equal an expected line, yet they still
			// appear in a failure's output.
			process.ErrorDataReceived += (s, e) => {
				if (e.Data != null)
					lines.Add ("stderr: " + e.Data);
			};
			process.BeginOutputReadLine ();
			process.BeginErrorReadLine ();
			if (firstLaunchAnswer != null) {
				WaitFor ("alert: Launch QuickMailer on startup?");
				Send (firstLaunchAnswer);
			}
			WaitFor ("draw Status");
		}

		public static string NewFolder ()
		{
			var folder = Path.Combine (Path.GetTempPath (), "quickmailer-" + Guid.NewGuid ().ToString ("N"));
			Directory.CreateDirectory (folder);
			return folder;
		}

		// A path under the program's $HOME/Library, its folder made.
		public string Library (string path)
		{
			path = Path.Combine (Home, "Library", path);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			return path;
		}

		public void Send (params string [] inputLines)
		{
			foreach (var line in inputLines)
				process.StandardInput.WriteLine (line);
		}

		public string WaitFor (string text, int seconds = 20)
		{
			var deadline = DateTime.Now.AddSeconds (seconds);
			// Each take waits only for what is left of the whole deadline, never less than zero;
			// lines that don't match stay in Output but leave the queue, so a later WaitFor can't
			// find them.
			while (lines.TryTake (out var line, (int) Math.Max (0, (deadline - DateTime.Now).TotalMilliseconds))) {
				Output.Add (line);
				// A line with details after the text also matches, as an alert line does when the
				// failure follows the message.
				if (line == text || line.StartsWith (text + " "))
					return line;
			}
			throw new Xunit.Sdk.XunitException ("no \"" + text + "\" in the output:\n" + string.Join ("\n", Output));
		}

		// The lines printed until the program has handled all input sent so far.
		public List<string> Sync ()
		{
			int start = Output.Count;
			// The program prints unknown input for sync when it reaches that line, and it handles
			// lines in order, so every earlier line is done by then; the marker is in the result.
			Send ("sync");
			WaitFor ("unknown input: sync");
			return Output.Skip (start).ToList ();
		}

		public List<string> Show ()
		{
			Send ("show");
			return Sync ();
		}

		public void Quit ()
		{
			Send ("action terminate:");
			AssertExits ();
		}

		public void AssertExits () => Assert.True (process.WaitForExit (20000), "QuickMailer did not quit");

		public bool HasExited => process.HasExited;

		public string [] Outbox => Directory.GetFiles (Library ("Mail/Outbox/")).OrderBy (f => f).Select (File.ReadAllText).ToArray ();

		// A new HOME with one file under its Library.
		public static string HomeWith (string path, string content)
		{
			var home = NewFolder ();
			path = Path.Combine (home, "Library", path);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			File.WriteAllText (path, content);
			return home;
		}

		public void Dispose ()
		{
			// The HOME folder stays in the temporary folder.
			if (!process.HasExited)
				process.Kill ();
		}

		public static int FreePort ()
		{
			// Port 0 lets the system choose; the port is released again, so nothing listens on it
			// until something binds it.
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop ();
			return port;
		}
	}

	/// <summary>
	/// smtp_server.py on 127.0.0.1, with a self-signed certificate; mode plain, starttls or ssl.
	/// </summary>
	sealed class SmtpServer : IDisposable
	{
		readonly Process process;
		readonly string folder = ProgramRun.NewFolder ();
		public readonly int Port;

		public SmtpServer (string mode, int port = 0)
		{
			Port = port == 0 ? ProgramRun.FreePort () : port;
			var script = Path.Combine (ProgramRun.Here, "smtp_server.py");
			process = Process.Start (new ProcessStartInfo ("/usr/bin/python3", script + " " + Port + " " + mode + " " + folder) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			// Blocks until the script's first output line is ready.
			Assert.Equal ("ready", process.StandardOutput.ReadLine ());
		}

		public string [] Messages (int count)
		{
			// Polls every 100 ms for up to 200 rounds, about 20 seconds, then returns whatever
			// .eml files exist, sorted by name, even if there are fewer than count.
			for (int i = 0; i < 200 && Directory.GetFiles (folder, "*.eml").Length < count; i++)
				Thread.Sleep (100);
			return Directory.GetFiles (folder, "*.eml").OrderBy (f => f).Select (File.ReadAllText).ToArray ();
		}

		public void Dispose ()
		{
			process.StandardInput.Close ();
			if (!process.WaitForExit (5000))
				process.Kill ();
		}
	}
}
