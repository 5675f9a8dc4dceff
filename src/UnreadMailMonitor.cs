using System;
using System.Threading;
using MonoMac.Foundation;

namespace QuickMailer
{
	/// <summary>
	/// Asks Mail for the inbox's unread count at once and then every few seconds, and tells the
	/// status icon when it changes.
	/// </summary>
	public static class UnreadMailMonitor
	{
		static readonly string AppleScriptToGetUnreadCount = "tell application \"Mail\"\nunread count of inbox\nend tell\n";
		static readonly int IntervalMilliseconds = 5000;
		static NSObject nsObject = new NSObject ();
		static Timer timer;

		public static int Count { get; private set; }

		/// <summary>
		/// Raised on the main thread.
		/// </summary>
		public static event EventHandler UnreadMailCountChanged;

		public static void StartMonitoring ()
		{
			if (timer == null)
				timer = new Timer (AskMail, null, 0, IntervalMilliseconds);
		}

		/// <summary>
		/// Also clears the count, so the icon no longer shows unread mail.
		/// </summary>
		public static void StopMonitoring ()
		{
			if (timer != null) {
				timer.Dispose ();
				timer = null;
			}
			SetCount (0);
		}

		static void AskMail (object state)
		{
			int count;
			int.TryParse (ApplescriptBridge.FireScriptAndWaitForAnswer (AppleScriptToGetUnreadCount), out count);
			nsObject.InvokeOnMainThread (() => {
				// An answer that arrives after StopMonitoring is dropped.
				if (timer != null)
					SetCount (count);
			});
		}

		static void SetCount (int count)
		{
			if (count != Count) {
				Count = count;
				if (UnreadMailCountChanged != null)
					UnreadMailCountChanged (null, EventArgs.Empty);
			}
		}
	}
}
