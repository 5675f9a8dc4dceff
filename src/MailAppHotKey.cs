using System;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;

namespace QuickMailer
{
	public partial class MailApp
	{
		/// <summary>
		/// Hands MailApp.dylib a block that calls the handler on each press of the global hot key.
		/// </summary>
		public static unsafe void RegisterMailAppGlobalHotKey (GlobalEventHandler handler)
		{
			if (!initialized)
				Initialize ();

			BlockLiteral block = new BlockLiteral ();
			block.SetupBlock (static_InnerGlobalHandler, handler);
			// The native side copies the block, so the handler stays registered after this returns.
			Messaging.void_objc_msgSend_IntPtr (hotKeyClassPtr, selRegisterMailAppGlobalHotKey, (IntPtr) (&block));
		}

		static unsafe void TrampolineGlobalHandler (IntPtr block, IntPtr handler)
		{
			var del = (GlobalEventHandler) ((BlockLiteral*) block)->Target;
			if (del != null)
				del ((NSEvent) Runtime.GetNSObject (handler));
		}
	}
}
