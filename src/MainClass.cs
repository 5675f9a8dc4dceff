/*
 * Entry point; NSApplication.Init must run before Main starts the Cocoa event loop.
 */
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace QuickMailer
{
	class MainClass
	{
		static void Main (string[] args)
		{
			NSApplication.Init ();
			NSApplication.Main (args);
		}
	}
}
