/*
 * Drives the app lifecycle. Launch loads Settings, builds the main window hidden and borderless,
 * registers a global hot key that shows it, starts unread-mail monitoring and offers once to
 * launch at login. Menu actions go to the main window controller. Quitting is checked against an
 * SMTP send in progress, and Settings are written back on termination.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{

		private MainWindowController mainWindowController;

		public AppDelegate ()
		{
		}

		public override void FinishedLaunching (NSObject notification)
		{
			// Must run first, because the hot key callback, the unread check and the login prompt
			// below all read Settings values.
			Settings.Read();
			mainWindowController = new MainWindowController();
			//Set the style to borderless so show and hide animations look better.
			mainWindowController.Window.StyleMask = NSWindowStyle.Borderless;
			mainWindowController.Window.OrderOut(this);

			MailApp.RegisterMailAppGlobalHotKey(theEvent => {
				// Checked on every key press, so toggling the setting takes effect without
				// registering the hot key again.
				if (!Settings.DisableGlobalKeyboardShortcut)
				{
					mainWindowController.Show();
				}
			});

			if (!Settings.DisableUnreadNotification)
			{
				UnreadMailMonitor.StartMonitoring();
			}

			FirstTimeLaunchOnStartupCheck();
		}

		public override NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender)
		{
			if (SmtpMailer.Sending)
			{
				int response = mainWindowController.quitWhileSending.RunModal();
				// A response of 1001 cancels the quit; any other response falls through to
				// terminate.
				if (response == 1001)
				{
					return NSApplicationTerminateReply.Cancel;
				}
				//If the user confirms then terminate the app.
			}
			return NSApplicationTerminateReply.Now;
		}

		[Action ("CloseClicked:")]
		void CloseClicked (NSObject sender)
		{
			if (mainWindowController.settingsPanelController.Window.IsKeyWindow)
			{
				mainWindowController.settingsPanelController.Window.OrderOut(this);
			}
			else
			{
				mainWindowController.Hide();
			}
		}

		[Action ("SendClicked:")]
		void SendClicked (NSObject sender)
		{
			mainWindowController.SendMessage();
		}

		[Action ("NewClicked:")]
		void NewClicked (NSObject sender)
		{
			mainWindowController.Show();
		}

		public override void WillTerminate (NSNotification notification)
		{
			Settings.Write();
		}

		public void FirstTimeLaunchOnStartupCheck()
		{
			if (!Settings.LaunchOnStartUpDialogShown && !MailApp.WillStartAtLogin (NSBundle.MainBundle.BundlePath))
			{
				// Set before the alert runs so the prompt is not shown again on later launches
				// once Settings.Write saves it.
				Settings.LaunchOnStartUpDialogShown = true;
				NSAlert alert = new NSAlert ();
				alert.MessageText = "Launch QuickMailer on startup?";
				alert.AlertStyle = NSAlertStyle.Informational;
				alert.AddButton ("Yes");
				alert.AddButton ("No");
				alert.InformativeText = "You can change this later in QuickMailers settings.";
				// Each handler applies the choice and then stops the modal session itself, so
				// RunModal below returns.
				alert.Buttons [0].Activated += (object a, EventArgs c) => {
					MailApp.SetStartAtLogin (NSBundle.MainBundle.BundlePath, true);
					NSApplication.SharedApplication.StopModal ();
				};
				alert.Buttons [1].Activated += (object a, EventArgs c) => {
					MailApp.SetStartAtLogin (NSBundle.MainBundle.BundlePath, false);
					NSApplication.SharedApplication.StopModal ();
				};
				alert.RunModal ();
			}
		}

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
