/*
 * Connects the managed app to an Objective-C class named "MailApp" in a MailApp.dylib next to the
 * entry assembly, and to Mail through AppleScript. The exported methods call Initialize on first
 * use. Initialize loads the library and stores class and selector handles in static fields. Each
 * exported method then wraps its managed arguments as NSString or NSUrl objects, sends the message
 * to the class handle, and disposes the wrappers. BringToFront and GetListOfFromAddresses use
 * ApplescriptBridge with the script strings instead.
 */
using System;
using System.Runtime.InteropServices;
using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using MonoMac.CoreGraphics;


namespace QuickMailer
{
	public partial class MailApp : NSObject
	{
		#region External C Methods
		/// <summary>
		/// Initialize uses this to load MailApp.dylib, since Class.GetHandle finds only Objective-C
		/// classes already loaded into the process.
		/// </summary>
		[DllImport ("/usr/lib/libSystem.dylib")]
		public static extern IntPtr dlopen (string path, int mode);
		#endregion
		#region Private Variables
		/// <summary>
		/// Activates Mail and, when no message viewer is open, makes one showing the inbox.
		/// </summary>
		public static readonly string AppleScriptToBringMailToFront = "tell application \"Mail\"\nactivate\nif (count of message viewers) is 0 then\nmake new message viewer at front\nset selected mailboxes of message viewer 1 to {inbox}\nend if\nend tell";
		/// <summary>
		/// Returns the email addresses of enabled accounts; GetListOfFromAddresses parses the
		/// answer.
		/// </summary>
		public static readonly string AppleScriptToGetListOfFromAddresses = "tell application \"Mail\"\nemail addresses of every account whose enabled is true\nend tell\n";
		/// <summary>
		/// Checked by every exported method before it uses the handles below, which only Initialize
		/// fills.
		/// </summary>
		static bool initialized = false;
		static IntPtr selSendEmailMessage;
		static IntPtr selWillStartAtLogin;
		static IntPtr selSetStartAtLogin;
		static IntPtr selRegisterMailAppGlobalHotKey;
		static IntPtr mailAppClassPtr;
		static IntPtr hotKeyClassPtr;

		internal delegate void InnerGlobalHandler (IntPtr block, IntPtr handler);
		static InnerGlobalHandler static_InnerGlobalHandler = TrampolineGlobalHandler;
		#endregion
		#region Public Methods
		static void Initialize ()
		{
			// Make sure the runtime has the MailApp.dylib Class data.
			dlopen (System.IO.Path.GetDirectoryName (System.Reflection.Assembly.GetEntryAssembly ().Location) + "/MailApp.dylib", 0);
			// Get the class data.
			mailAppClassPtr = Class.GetHandle ("MailApp");
			// The five colons match the five string handles passed in SendEmailMessage.
			selSendEmailMessage = Selector.GetHandle ("sendEmailMessage:::::");
			selWillStartAtLogin = Selector.GetHandle ("willStartAtLogin:");
			selSetStartAtLogin = Selector.GetHandle ("setStartAtLogin::");
			hotKeyClassPtr = Class.GetHandle ("HotKeyTools");
			selRegisterMailAppGlobalHotKey = Selector.GetHandle ("registerMailAppGlobalHotKey:");
			
			initialized = true;
		}
		
		public static void BringToFront ()
		{
			ApplescriptBridge.FireScriptNoWait (AppleScriptToBringMailToFront);
		}
		
		/// <summary>
		/// Any null field makes the overload below throw ArgumentNullException.
		/// </summary>
		public static void SendEmailMessage (Email email)
		{
			SendEmailMessage (email.To, email.From, email.Subject, email.Content, email.Attachments);
		}

		public static string[] GetListOfFromAddresses ()
		{			
			String output = ApplescriptBridge.FireScriptAndWaitForAnswer (AppleScriptToGetListOfFromAddresses);
			output = output.Replace(" ", "");
			return output.Split (new char[]{ ',', });
		}
		#endregion
		#region Exported Methods
		[Export ("sendEmailMessage:::::")]
		public static void SendEmailMessage (string to, string from, string subject, string content, string attachments)
		{
			if (!initialized)
				Initialize ();
			
			// All five arguments must be non-null; this is checked before any native string is
			// created.
			if (to == null)
				throw new ArgumentNullException ("to");
			if (from == null)
				throw new ArgumentNullException ("from");
			if (subject == null)
				throw new ArgumentNullException ("subject");
			if (content == null)
				throw new ArgumentNullException ("content");
			if (attachments == null)
				throw new ArgumentNullException ("attachments");

			
			NSString oTo = new NSString (to);
			NSString oFrom = new NSString (from);
			NSString oSubject = new NSString (subject);
			NSString oContent = new NSString (content);
			NSString oAttachments = new NSString (attachments);

			// The handles go in the order to, from, subject, content, attachments. The NSStrings
			// must stay alive until this call returns, so disposal comes after it.
			Messaging.void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (mailAppClassPtr, selSendEmailMessage, oTo.Handle, oFrom.Handle, oSubject.Handle, oContent.Handle, oAttachments.Handle);

			// Releases the native strings now rather than leaving them to the finalizer.
			oTo.Dispose ();
			oFrom.Dispose ();
			oSubject.Dispose ();
			oContent.Dispose ();
			oAttachments.Dispose ();
		}
		
		[Export ("willStartAtLogin:")]
		public static bool WillStartAtLogin (string appLocation)
		{
			if (!initialized)
				Initialize ();
			
			if (appLocation == null)
				throw new ArgumentNullException ("appLocation");
			
			// Builds a file URL from the path, with the path treated as a directory.
			NSUrl url = new NSUrl (appLocation, true);
			
			// The result is kept so the URL can be disposed before returning.
			bool retval = Messaging.bool_objc_msgSend_IntPtr (mailAppClassPtr, selWillStartAtLogin, url.Handle);
			
			url.Dispose ();
			
			return retval;
		}
		
		[Export ("setStartAtLogin::")]
		public static void SetStartAtLogin (string appLocation, bool enabled)
		{
			if (!initialized)
				Initialize ();
			
			if (appLocation == null)
				throw new ArgumentNullException ("appLocation");
			
			NSUrl url = new NSUrl (appLocation, true);
			
			// The pointer returned by the message is ignored.
			Messaging.IntPtr_objc_msgSend_IntPtr_bool (mailAppClassPtr, selSetStartAtLogin, url.Handle, enabled);
			
			url.Dispose ();
		}
		#endregion
	}
}
