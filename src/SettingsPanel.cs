/*
 * Declares the NSPanel subclass registered under the Objective-C name SettingsPanel so a nib can
 * create it; both constructors run an empty Initialize hook.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	[Register ("SettingsPanel")]
	public class SettingsPanel : NSPanel
	{
		#region Constructors

		public SettingsPanel (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public SettingsPanel (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}
		
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
