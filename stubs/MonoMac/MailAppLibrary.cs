// Stand-in for MailApp.dylib, QuickMailer's native helper, and for Mail and the login items it
// talks to: a message goes to $HOME/Library/Mail/Outbox as a text file, the login items are the
// lines of $HOME/Library/Preferences/LoginItems, and the hot key's block is kept for the
// screen's "hotkey" line.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.ObjCRuntime
{
	static class MailAppLibrary
	{
		delegate void BlockInvoke (IntPtr block, IntPtr argument);
		static IntPtr hotKeyBlock;
		static string LoginItems => Library.PathOf ("Preferences", "LoginItems");

		internal static void SendEmailMessage (string to, string from, string subject, string content, string attachments)
		{
			var message = "To: " + to + "\nFrom: " + from + "\nSubject: " + subject + "\nAttachments: " + attachments + "\n\n" + content;
			File.WriteAllText (Library.PathOf (Path.Combine ("Mail", "Outbox"), DateTime.Now.Ticks + ".txt"), message);
		}

		internal static bool WillStartAtLogin (string appLocation) => File.Exists (LoginItems) && File.ReadAllLines (LoginItems).Contains (appLocation);

		internal static void SetStartAtLogin (string appLocation, bool enabled)
		{
			var items = File.Exists (LoginItems) ? File.ReadAllLines (LoginItems).Where (item => item != appLocation) : new string [0];
			File.WriteAllLines (LoginItems, enabled ? items.Concat (new [] { appLocation }) : items);
		}

		// Keeps a copy of the block, as Block_copy would.
		internal static unsafe void RegisterMailAppGlobalHotKey (IntPtr block)
		{
			hotKeyBlock = Marshal.AllocHGlobal (sizeof (BlockLiteral));
			*(BlockLiteral*) hotKeyBlock = *(BlockLiteral*) block;
		}

		internal static unsafe void PressHotKey ()
		{
			if (hotKeyBlock != IntPtr.Zero)
				Marshal.GetDelegateForFunctionPointer (((BlockLiteral*) hotKeyBlock)->Invoke, typeof (BlockInvoke)).DynamicInvoke (hotKeyBlock, new NSEvent ().Handle);
		}
	}
}
