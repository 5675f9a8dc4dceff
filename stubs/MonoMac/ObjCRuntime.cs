// Stand-in for MonoMac.ObjCRuntime: class and selector handles, the message sends QuickMailer
// makes (answered by MailAppLibrary, the stand-in for MailApp.dylib), objects by handle, blocks.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MonoMac.Foundation;

namespace MonoMac.ObjCRuntime
{
	public static class Class
	{
		public static IntPtr GetHandle (string name) => Selector.GetHandle (name);
	}

	public static class Selector
	{
		static readonly List<string> names = new List<string> ();

		public static IntPtr GetHandle (string name)
		{
			lock (names) {
				if (!names.Contains (name))
					names.Add (name);
				return new IntPtr (names.IndexOf (name) + 1);
			}
		}

		internal static string Name (IntPtr handle)
		{
			lock (names)
				return names [(int) handle - 1];
		}
	}

	public static class Runtime
	{
		public static NSObject GetNSObject (IntPtr ptr) => NSObject.Lookup (ptr);
	}

	public static class Messaging
	{
		public static void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5)
		{
			Expect (receiver, selector, "MailApp", "sendEmailMessage:::::");
			MailAppLibrary.SendEmailMessage (Text (arg1), Text (arg2), Text (arg3), Text (arg4), Text (arg5));
		}

		public static bool bool_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1)
		{
			Expect (receiver, selector, "MailApp", "willStartAtLogin:");
			return MailAppLibrary.WillStartAtLogin (Text (arg1));
		}

		public static IntPtr IntPtr_objc_msgSend_IntPtr_bool (IntPtr receiver, IntPtr selector, IntPtr arg1, bool arg2)
		{
			Expect (receiver, selector, "MailApp", "setStartAtLogin::");
			MailAppLibrary.SetStartAtLogin (Text (arg1), arg2);
			return IntPtr.Zero;
		}

		public static void void_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1)
		{
			Expect (receiver, selector, "HotKeyTools", "registerMailAppGlobalHotKey:");
			MailAppLibrary.RegisterMailAppGlobalHotKey (arg1);
		}

		static void Expect (IntPtr receiver, IntPtr selector, string className, string selectorName)
		{
			if (Selector.Name (receiver) != className || Selector.Name (selector) != selectorName)
				throw new InvalidOperationException (Selector.Name (receiver) + " does not respond to " + Selector.Name (selector));
		}

		static string Text (IntPtr handle) => Runtime.GetNSObject (handle).ToString ();
	}

	[StructLayout (LayoutKind.Sequential)]
	public struct BlockLiteral
	{
		internal IntPtr Invoke;
		IntPtr handle;

		public object Target => GCHandle.FromIntPtr (handle).Target;

		public void SetupBlock (Delegate trampoline, Delegate userDelegate)
		{
			Invoke = Marshal.GetFunctionPointerForDelegate (trampoline);
			handle = GCHandle.ToIntPtr (GCHandle.Alloc (userDelegate));
		}
	}
}
