using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	/// <summary>
	/// Controller of the compose window, loaded from the nib named "MainWindow". It also owns the
	/// status item and the settings panel.
	/// </summary>
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}

		// Shared initialization code
		void Initialize ()
		{
		}

		//strongly typed window accessor
		public new MainWindow Window {
			get { return (MainWindow)base.Window; }
		}

		[Outlet]
		NSTokenField toField { get; set; }

		[Outlet]
		NSTextField subjectField { get; set; }

		[Outlet]
		MessageView messageView { get; set; }

		[Outlet]
		NSTextField messageLabel { get; set; }

		[Outlet]
		NSTextField attachmentsField { get; set; }

		public SettingsPanelController settingsPanelController;
		public NSAlert quitWhileSending;
		StatusItemController statusItemController;
		List<string> attachments = new List<string> ();

		public override void AwakeFromNib ()
		{
			toField.Delegate = new ToTokenFieldController ();
			messageView.MessageLabel = messageLabel;
			// The key view loop: Tab goes To, Subject, Message and back to To.
			toField.NextKeyView = subjectField;
			subjectField.NextKeyView = messageView;
			messageView.NextKeyView = toField;

			settingsPanelController = new SettingsPanelController ();
			statusItemController = new StatusItemController (this);
			statusItemController.View.OnMouseDown += (sender, e) => Show ();

			quitWhileSending = new NSAlert ();
			quitWhileSending.MessageText = "QuickMailer is still sending. Quit anyway?";
			quitWhileSending.InformativeText = "The message being sent may be lost.";
			quitWhileSending.AddButton ("Quit");
			quitWhileSending.AddButton ("Cancel");

			SmtpMailer.SendingCompleted += HandleSendingCompleted;
		}

		[Action ("SettingsButtonClicked:")]
		void SettingsButtonClicked (NSObject sender)
		{
			settingsPanelController.ShowWindow (this);
		}

		public void Show ()
		{
			Window.AlphaValue = 0;
			Window.MakeKeyAndOrderFront (this);
			NSAnimationContext.CurrentContext.Duration = 0.1f;
			Window.Animator.AlphaValue = 1;
		}

		public void Hide ()
		{
			NSAnimationContext.RunAnimation (context => {
				context.Duration = 0.1f;
				Window.Animator.AlphaValue = 0;
			}, () => Window.OrderOut (this));
			statusItemController.View.Highlighted = false;
		}

		/// <summary>
		/// Adds the dragged files to the attachments. A drop may arrive twice, so each path is
		/// added once.
		/// </summary>
		public bool PerformDragOperation (NSDraggingInfo sender)
		{
			var files = NSArray.FromArray<NSString> ((NSArray)sender.DraggingPasteboard.GetPropertyListForType (NSPasteboard.NSFilenamesType));
			foreach (string file in files) {
				if (!attachments.Contains (file))
					attachments.Add (file);
			}
			attachmentsField.StringValue = string.Join (", ", attachments.Select (Path.GetFileName));
			Show ();
			return true;
		}

		public void SendMessage ()
		{
			var recipients = NSArray.FromArray<RecipientNSTokenField> ((NSArray)toField.ObjectValue);
			var addresses = recipients.Select (r => r.EmailAddress);
			// Either one email to all recipients or one for each of them.
			var toLists = Settings.SendOneEmailPerRecipient ? addresses.ToArray () : new [] { string.Join (",", addresses) };
			foreach (var to in toLists) {
				var email = new Email {
					To = to,
					From = Settings.MailAppFromAddress,
					Subject = subjectField.StringValue,
					Content = messageView.Value + (Settings.DisableSignature ? "" : Settings.Signature),
					Attachments = string.Join (",", attachments)
				};
				if (Settings.SmtpEnabled)
					SmtpMailer.SendMessage (email);
				else
					MailApp.SendEmailMessage (email);
			}
			foreach (var recipient in recipients)
				PreviousRecipients.UpdateQuickMailerRecentsDatabase (recipient.Recipient);

			if (!Settings.ToRememberOnSend)
				toField.ObjectValue = new NSArray ();
			if (!Settings.SubjectRememberOnSend)
				subjectField.StringValue = "";
			if (!Settings.MessageRememberOnSend) {
				messageView.Value = "";
				messageLabel.Hidden = false;
			}
			if (!Settings.AttachmentsRememberOnSend) {
				attachments.Clear ();
				attachmentsField.StringValue = "";
			}
			Hide ();
		}

		void HandleSendingCompleted (object sender, SmtpMailer.SendingCompletedEventArgs e)
		{
			if (e.Success) {
				if (Settings.SmtpPlaySentSound)
					NSSound.FromName ("Glass").Play ();
				return;
			}
			var alert = new NSAlert ();
			alert.MessageText = "The message could not be sent.";
			alert.InformativeText = e.ErrorDescription;
			alert.AddButton ("OK");
			// A certificate that fails verification may be ignored for this email or for good.
			if (e.ErrorDescription.Contains ("Certificate verification error:")) {
				alert.AddButton ("Send Anyway");
				alert.AddButton ("Always Ignore Certificate Issues");
			}
			switch (alert.RunModal ()) {
			case 1001:
				e.Email.TemporarilyIgnoreCertificateIssues = true;
				SmtpMailer.SendMessage (e.Email);
				break;
			case 1002:
				Settings.SmtpIgnoreCertificateIssues = true;
				settingsPanelController.toggleCertificateIssues ();
				SmtpMailer.SendMessage (e.Email);
				break;
			}
		}
	}
}
