/*
 * Binds the settings window's controls to the static Settings store and a few system services.
 * AwakeFromNib runs once the nib's outlets are connected: it copies stored values into their
 * controls, then attaches handlers that write each change straight back, so there is no separate
 * save step. Two write-only properties, UseSmtp and UseCredentials, enable, disable and fade whole
 * groups of SMTP controls. UseCredentials has to be applied after UseSmtp because both set the
 * username and password fields, and the later call wins. CheckSmtpSupport allows switching to SMTP
 * only when the OS version check in SmtpSendingAvailable passes.
 */
using System;
using System.Threading;

using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer {
	[Register("SettingsPanelController")]
	public class SettingsPanelController : MonoMac.AppKit.NSWindowController {
		/// <summary>
		/// Used when a managed wrapper is created for an existing native controller.
		/// </summary>
		public SettingsPanelController (IntPtr handle) : base (handle) {
			Initialize ();
		}
		
		[Export("initWithCoder:")]
		public SettingsPanelController (NSCoder coder) : base (coder) {
			Initialize ();
		}
		
		/// <summary>
		/// Loads the nib named "SettingsPanel" with this controller as its owner.
		/// </summary>
		public SettingsPanelController () : base ("SettingsPanel") {
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize () {
		}
		
		//strongly typed window accessor
		public new SettingsPanel Window {
			// The cast throws InvalidCastException if the nib's window is not a SettingsPanel.
			get { return (SettingsPanel)base.Window; }
		}

		/// <summary>
		/// Outlets are connected by nib loading and are null until then, so code that touches them
		/// must run from AwakeFromNib onward.
		/// </summary>
		[Outlet]
		NSButton attachmentsClearOnSendCheckBox { get; set; }

		[Outlet]
		NSMatrix connectionType { get; set; }

		[Outlet]
		NSButton displayUnreadNotification { get; set; }

		[Outlet]
		NSButtonCell ignoreCertificateIssues { get; set; }

		[Outlet]
		NSImageView ignoreCertificateIssuesWarning { get; set; }

		[Outlet]
		NSButton launchOnStartupCheckBox { get; set; }

		[Outlet]
		NSButtonCell mailAppEnabled { get; set; }

		[Outlet]
		NSPopUpButtonCell mailAppSenderAddress { get; set; }

		[Outlet]
		NSTextField mailAppSenderAddressLabel { get; set; }

		[Outlet]
		NSButton messageClearOnSendCheckBox { get; set; }

		[Outlet]
		NSButtonCell playSound { get; set; }

		[Outlet]
		NSButtonCell sendOneEmailPerRecipient { get; set; }

		[Outlet]
		NSTextView signatureField { get; set; }

		[Outlet]
		NSPopUpButtonCell smtpAuthType { get; set; }

		[Outlet]
		NSView smtpCredentials { get; set; }

		[Outlet]
		NSButtonCell smtpEnabled { get; set; }

		[Outlet]
		NSTextField smtpFromEmail { get; set; }

		[Outlet]
		NSTextField smtpFromName { get; set; }

		[Outlet]
		NSTextField smtpHost { get; set; }

		[Outlet]
		NSSecureTextField smtpPassword { get; set; }

		[Outlet]
		NSTextField smtpPort { get; set; }

		[Outlet]
		NSPopUpButtonCell smtpSecurityType { get; set; }

		[Outlet]
		NSView smtpSettings { get; set; }

		[Outlet]
		NSButton smtpSsl { get; set; }

		[Outlet]
		NSTextField smtpUsername { get; set; }

		[Outlet]
		NSButton subjectClearOnSendCheckBox { get; set; }

		[Outlet]
		NSButton toClearOnSendCheckBox { get; set; }

		[Outlet]
		NSButton useGlobalKeyShortcutCheckBox { get; set; }

		[Outlet]
		NSButton useSignature { get; set; }
		
		[Action("HelpButtonClicked:")]
		void HelpButtonClicked (NSObject sender) {
			// Opens the support page with the default URL handler.
			NSWorkspace.SharedWorkspace.OpenUrl (new NSUrl ("http://quickmailer.example/support"));
		}
		
		[Action("QuitButtonClicked:")]
		void QuitButtonClicked (NSObject sender) {
			// Quits the whole application, not just this panel.
			NSApplication.SharedApplication.Terminate (this);
		}

		public override void AwakeFromNib () {
			// don't use transparent window (to be able to access super/sub menu)
			Window.ContentView.WantsLayer = false;

			// The checkbox reflects the login-item state reported for the app bundle path, not a
			// value in Settings.
			launchOnStartupCheckBox.State = MailApp.WillStartAtLogin (NSBundle.MainBundle.BundlePath) ? NSCellStateValue.On : NSCellStateValue.Off;
			launchOnStartupCheckBox.Activated += HandleLaunchOnStartupCheckBoxActivated;
			
			// The stored flag is a "disable" flag, so the checkbox shows its inverse: Disable=true
			// shows unchecked.
			useGlobalKeyShortcutCheckBox.State = Settings.DisableGlobalKeyboardShortcut ? NSCellStateValue.Off : NSCellStateValue.On;
			useGlobalKeyShortcutCheckBox.Activated += (object sender, EventArgs e) => {
				Settings.DisableGlobalKeyboardShortcut = useGlobalKeyShortcutCheckBox.State == NSCellStateValue.Off;
			};
			
			displayUnreadNotification.State = Settings.DisableUnreadNotification ? NSCellStateValue.Off : NSCellStateValue.On;
			displayUnreadNotification.Activated += (object sender, EventArgs e) => {
				Settings.DisableUnreadNotification = displayUnreadNotification.State == NSCellStateValue.Off;
				// Besides saving, toggling this starts or stops the unread-mail monitor right
				// away.
				if (Settings.DisableUnreadNotification)
					UnreadMailMonitor.StopMonitoring ();
				else
					UnreadMailMonitor.StartMonitoring ();
			};

			// other
			sendOneEmailPerRecipient.State = Settings.SendOneEmailPerRecipient ? NSCellStateValue.On : NSCellStateValue.Off;
			// Unlike the "disable" flags above, this setting maps directly to the checkbox state.
			sendOneEmailPerRecipient.Activated += (object sender, EventArgs e) => {
				Settings.SendOneEmailPerRecipient = (sendOneEmailPerRecipient.State == NSCellStateValue.On);
			};

			// clear on send
			toClearOnSendCheckBox.State = Settings.ToRememberOnSend ? NSCellStateValue.Off : NSCellStateValue.On;
			// The checkboxes mean "clear", while the settings mean "remember". Checking "clear To"
			// therefore stores ToRememberOnSend=false, and unchecking it stores true. The same
			// holds for subject, message and attachments below.
			toClearOnSendCheckBox.Activated += (object sender, EventArgs e) => {
				Settings.ToRememberOnSend = toClearOnSendCheckBox.State == NSCellStateValue.Off;
			};

			subjectClearOnSendCheckBox.State = Settings.SubjectRememberOnSend ? NSCellStateValue.Off : NSCellStateValue.On;
			subjectClearOnSendCheckBox.Activated += (object sender, EventArgs e) => {
				Settings.SubjectRememberOnSend = subjectClearOnSendCheckBox.State == NSCellStateValue.Off;
			};
			
			messageClearOnSendCheckBox.State = Settings.MessageRememberOnSend ? NSCellStateValue.Off : NSCellStateValue.On;
			messageClearOnSendCheckBox.Activated += (object sender, EventArgs e) => {
				Settings.MessageRememberOnSend = messageClearOnSendCheckBox.State == NSCellStateValue.Off;
			};
			
			attachmentsClearOnSendCheckBox.State = Settings.AttachmentsRememberOnSend ? NSCellStateValue.Off : NSCellStateValue.On;
			attachmentsClearOnSendCheckBox.Activated += (object sender, EventArgs e) => {
				Settings.AttachmentsRememberOnSend = attachmentsClearOnSendCheckBox.State == NSCellStateValue.Off;
			};
			
			// signature
			useSignature.State = Settings.DisableSignature ? NSCellStateValue.Off : NSCellStateValue.On;
			useSignature.Activated += (object s, EventArgs e) => {
				Settings.DisableSignature = (useSignature.State == NSCellStateValue.Off);
				// A disabled signature is faded to half opacity rather than hidden.
				signatureField.AlphaValue = Settings.DisableSignature ? 0.5f : 1.0f;
			};
			
			signatureField.Value = Settings.Signature;
			signatureField.AlphaValue = Settings.DisableSignature ? 0.5f : 1.0f;
			// Fires on every edit, so the whole signature text is written back after each change.
			signatureField.TextDidChange += (object sender, EventArgs e) => {
				Settings.Signature = signatureField.Value;
			};

			// Only the initial state is set here; its handler is attached further down.
			playSound.State = Settings.SmtpPlaySentSound ? NSCellStateValue.On : NSCellStateValue.Off;

			// smtp
			
			mailAppEnabled.State = SmtpSendingAvailable && Settings.SmtpEnabled ? NSCellStateValue.Off : NSCellStateValue.On;
			// The two cells act as a pair. SMTP shows as chosen only if the OS supports it and it
			// is stored as enabled; otherwise the Mail app cell is on, even when SmtpEnabled is
			// stored as true.
			smtpEnabled.State = SmtpSendingAvailable && Settings.SmtpEnabled ? NSCellStateValue.On : NSCellStateValue.Off;

			// config
			smtpHost.StringValue = Settings.SmtpHostname == null ? "" : Settings.SmtpHostname;
			// A stored port such as 587 becomes the text "587".
			smtpPort.StringValue = Settings.SmtpPort.ToString ();
			smtpSecurityType.RemoveAllItems ();
			smtpSecurityType.AddItem ("Auto");
			smtpSecurityType.AddItem ("SSL");
			smtpSecurityType.AddItem ("STARTTLS");
			smtpSecurityType.AddItem ("None");
			// Selecting by index casts the enum to int, so the popup items must stay in the same
			// order as SmtpSecurityTypes. For example, a stored value of 2 selects "STARTTLS".
			smtpSecurityType.SelectItemAt ((int) Settings.SmtpSecurityType);

			smtpAuthType.RemoveAllItems ();
			smtpAuthType.AddItem ("Auto");
			smtpAuthType.AddItem ("MD5");
			smtpAuthType.AddItem ("Plain");
			smtpAuthType.AddItem ("Login");
			smtpAuthType.AddItem ("None");
			// Same index mapping as for security types: the item order must match SmtpAuthTypes.
			smtpAuthType.SelectItemAt ((int) Settings.SmtpAuthType);
			
			smtpUsername.StringValue = Settings.SmtpUsername == null ? "" : Settings.SmtpUsername;
			smtpPassword.StringValue = Settings.SmtpPassword == null ? "" : Settings.SmtpPassword;
			smtpFromEmail.StringValue = Settings.SmtpFromAddress == null ? "" : Settings.SmtpFromAddress;
			smtpFromName.StringValue = Settings.SmtpFromName == null ? "" : Settings.SmtpFromName;
			
			// Runs before UseCredentials so that the credential fields end up in the state
			// UseCredentials chooses.
			UseSmtp = Settings.SmtpEnabled;
			// The credentials block is only active with SMTP on and an auth type other than None.
			UseCredentials = Settings.SmtpEnabled && (Settings.SmtpAuthType != Settings.SmtpAuthTypes.None);
			
			ignoreCertificateIssues.Activated += (object sender, EventArgs e) => {
				Settings.SmtpIgnoreCertificateIssues = ignoreCertificateIssues.State == NSCellStateValue.On;
			};

			// Sets the certificate checkbox from Settings. Its handler above only saves the new
			// value, so the checkbox stays enabled after the user unchecks it until this method
			// runs again.
			toggleCertificateIssues ();
			
			// Fills the sender popup before its handler is attached, so rebuilding the list does
			// not save a selection.
			setMailAppFromAddresses ();
			
			mailAppSenderAddress.Activated += (object sender, EventArgs e) => {
				// Choosing "Auto" stores an empty string. Any address that reads exactly "Auto"
				// would also be stored as empty.
				Settings.MailAppFromAddress = mailAppSenderAddress.SelectedItem.Title == "Auto" ? "" : mailAppSenderAddress.SelectedItem.Title;
			};

			playSound.Activated += (object s, EventArgs e) => {
				Settings.SmtpPlaySentSound = playSound.State == NSCellStateValue.On;
			};
			// The SMTP cell goes through the OS check instead of saving directly.
			smtpEnabled.Activated += CheckSmtpSupport;
			
			mailAppEnabled.Activated += (object a, EventArgs c) => {
				// The chained assignment applies the UseSmtp setter with false and then stores
				// false in Settings.
				Settings.SmtpEnabled = UseSmtp = false;
			};

			// Changed fires on each edit, so the text fields below save on every keystroke.
			smtpHost.Changed += (object s, EventArgs e) => {
				Settings.SmtpHostname = smtpHost.StringValue;
			};
			smtpPort.Changed += (object s, EventArgs e) => {
				int port;
				// Text that does not parse as an Int32, such as "25a" or an empty field, leaves
				// the stored port unchanged.
				if (Int32.TryParse (smtpPort.StringValue, out port))
					Settings.SmtpPort = port;
			};
			smtpUsername.Changed += (object s, EventArgs e) => {
				Settings.SmtpUsername = smtpUsername.StringValue;
			};
			smtpPassword.Changed += (object s, EventArgs e) => {
				Settings.SmtpPassword = smtpPassword.StringValue;
			};
			smtpFromName.Changed += (object s, EventArgs e) => {
				Settings.SmtpFromName = smtpFromName.StringValue;
			};
			smtpFromEmail.Changed += (object s, EventArgs e) => {
				Settings.SmtpFromAddress = smtpFromEmail.StringValue;
			};
			
			smtpAuthType.Activated += (object s, EventArgs e) => {
				// Casts the selected index back to the enum, using the same order as when the
				// popup was filled.
				Settings.SmtpAuthType = (Settings.SmtpAuthTypes) smtpAuthType.SelectedItemIndex;
				// SmtpEnabled is not checked here because the popup is only enabled while SMTP is
				// on.
				UseCredentials = (Settings.SmtpAuthType != Settings.SmtpAuthTypes.None);
			};
			smtpSecurityType.Activated += (object s, EventArgs e) => {
				Settings.SmtpSecurityType = (Settings.SmtpSecurityTypes) smtpSecurityType.SelectedItemIndex;
			};
		}
		
		/// <summary>
		/// Rebuilds the sender popup with "Auto" first and selected. If the saved address appears
		/// in the list, that item is selected instead. If it does not, the saved value is reset to
		/// an empty string, which means Auto. For example, a saved address no longer offered by the
		/// mail app is cleared.
		/// </summary>
		private void setMailAppFromAddresses () {
			mailAppSenderAddress.RemoveAllItems ();
			mailAppSenderAddress.AddItem ("Auto");
			mailAppSenderAddress.SelectItemWithTitle ("Auto");
			
			bool selected = false;
			foreach (string addr in MailApp.GetListOfFromAddresses ()) {
				mailAppSenderAddress.AddItem (addr);
				if(addr == Settings.MailAppFromAddress) {
					selected = true;
					mailAppSenderAddress.SelectItemWithTitle (addr);
				}
			}
			if (!selected)
				Settings.MailAppFromAddress = "";
		}

		/// <summary>
		/// Keeps the ignore-certificate checkbox and its warning in step with the setting. While
		/// the setting is off, the checkbox is unchecked, disabled and transparent, and the warning
		/// is hidden. So the panel itself can only turn the option off.
		/// </summary>
		internal void toggleCertificateIssues () {
			ignoreCertificateIssues.State = Settings.SmtpIgnoreCertificateIssues ? NSCellStateValue.On : NSCellStateValue.Off;
			ignoreCertificateIssues.Transparent = !Settings.SmtpIgnoreCertificateIssues;
			ignoreCertificateIssues.Enabled = Settings.SmtpIgnoreCertificateIssues;
			ignoreCertificateIssuesWarning.Hidden = !Settings.SmtpIgnoreCertificateIssues;
		}

		/// <summary>
		/// Write-only. It fades the credentials view to half opacity and enables or disables the
		/// username and password fields.
		/// </summary>
		private bool UseCredentials {
			set {
				smtpCredentials.AlphaValue = value ? 1.0f : 0.5f;
				smtpUsername.Enabled = smtpPassword.Enabled = value;
			}
		}

		/// <summary>
		/// Write-only. It switches between the Mail app sender popup and the SMTP fields. The popup
		/// is usable only when the value is false, and the SMTP settings view is fully hidden
		/// through zero alpha when it is false.
		/// </summary>
		private bool UseSmtp {
			set {
				mailAppSenderAddress.Transparent = value;
				mailAppSenderAddress.Enabled = !value;
				mailAppSenderAddressLabel.Hidden = value;
				smtpFromEmail.Enabled = smtpUsername.Enabled = smtpPort.Enabled = value;
				smtpHost.Enabled = smtpAuthType.Enabled = smtpPassword.Enabled = smtpFromName.Enabled = value;
				smtpSettings.AlphaValue = value ? 1.0f : 0.0f;
			}
		}

		private void HandleLaunchOnStartupCheckBoxActivated (object sender, EventArgs e)
		{
			var pathToApp = NSBundle.MainBundle.BundlePath;
			var newSettingState = (launchOnStartupCheckBox.State == NSCellStateValue.On);
			// Reads the current login-item state again, so SetStartAtLogin is called only when the
			// state actually changes.
			var oldSettingState = MailApp.WillStartAtLogin (pathToApp);
			if (newSettingState != oldSettingState)
				MailApp.SetStartAtLogin (pathToApp, newSettingState);
		}

		/// <summary>
		/// Disposes each outlet's managed wrapper and sets it to null. The null checks make
		/// repeated calls harmless.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (attachmentsClearOnSendCheckBox != null) {
				attachmentsClearOnSendCheckBox.Dispose ();
				attachmentsClearOnSendCheckBox = null;
			}

			if (connectionType != null) {
				connectionType.Dispose ();
				connectionType = null;
			}

			if (displayUnreadNotification != null) {
				displayUnreadNotification.Dispose ();
				displayUnreadNotification = null;
			}

			if (ignoreCertificateIssues != null) {
				ignoreCertificateIssues.Dispose ();
				ignoreCertificateIssues = null;
			}

			if (ignoreCertificateIssuesWarning != null) {
				ignoreCertificateIssuesWarning.Dispose ();
				ignoreCertificateIssuesWarning = null;
			}

			if (launchOnStartupCheckBox != null) {
				launchOnStartupCheckBox.Dispose ();
				launchOnStartupCheckBox = null;
			}

			if (mailAppEnabled != null) {
				mailAppEnabled.Dispose ();
				mailAppEnabled = null;
			}

			if (mailAppSenderAddress != null) {
				mailAppSenderAddress.Dispose ();
				mailAppSenderAddress = null;
			}

			if (mailAppSenderAddressLabel != null) {
				mailAppSenderAddressLabel.Dispose ();
				mailAppSenderAddressLabel = null;
			}

			if (messageClearOnSendCheckBox != null) {
				messageClearOnSendCheckBox.Dispose ();
				messageClearOnSendCheckBox = null;
			}

			if (playSound != null) {
				playSound.Dispose ();
				playSound = null;
			}

			if (sendOneEmailPerRecipient != null) {
				sendOneEmailPerRecipient.Dispose ();
				sendOneEmailPerRecipient = null;
			}

			if (signatureField != null) {
				signatureField.Dispose ();
				signatureField = null;
			}

			if (smtpAuthType != null) {
				smtpAuthType.Dispose ();
				smtpAuthType = null;
			}

			if (smtpCredentials != null) {
				smtpCredentials.Dispose ();
				smtpCredentials = null;
			}

			if (smtpEnabled != null) {
				smtpEnabled.Dispose ();
				smtpEnabled = null;
			}

			if (smtpFromEmail != null) {
				smtpFromEmail.Dispose ();
				smtpFromEmail = null;
			}

			if (smtpFromName != null) {
				smtpFromName.Dispose ();
				smtpFromName = null;
			}

			if (smtpHost != null) {
				smtpHost.Dispose ();
				smtpHost = null;
			}

			if (smtpPassword != null) {
				smtpPassword.Dispose ();
				smtpPassword = null;
			}

			if (smtpPort != null) {
				smtpPort.Dispose ();
				smtpPort = null;
			}

			if (smtpSecurityType != null) {
				smtpSecurityType.Dispose ();
				smtpSecurityType = null;
			}

			if (smtpSettings != null) {
				smtpSettings.Dispose ();
				smtpSettings = null;
			}

			if (smtpSsl != null) {
				smtpSsl.Dispose ();
				smtpSsl = null;
			}

			if (smtpUsername != null) {
				smtpUsername.Dispose ();
				smtpUsername = null;
			}

			if (subjectClearOnSendCheckBox != null) {
				subjectClearOnSendCheckBox.Dispose ();
				subjectClearOnSendCheckBox = null;
			}

			if (toClearOnSendCheckBox != null) {
				toClearOnSendCheckBox.Dispose ();
				toClearOnSendCheckBox = null;
			}

			if (useGlobalKeyShortcutCheckBox != null) {
				useGlobalKeyShortcutCheckBox.Dispose ();
				useGlobalKeyShortcutCheckBox = null;
			}

			if (useSignature != null) {
				useSignature.Dispose ();
				useSignature = null;
			}
		}

		/// <summary>
		/// Handler for the SMTP cell. On an unsupported OS it shows an informational sheet and
		/// schedules a main-thread reset of both cells from the stored settings. In every case
		/// SmtpEnabled and the SMTP controls are then set to whether SMTP is available, and the
		/// credential fields are recomputed afterwards.
		/// </summary>
		private void CheckSmtpSupport (object s, EventArgs e) {
			// test support for SMTP
			if (!SmtpSendingAvailable) {
				new NSAlert () {
					AlertStyle = NSAlertStyle.Informational,
					MessageText = "SMTP is only supported on Mountain Lion and later"
				}.RunSheetModal (Window);

				// queue in ui thread--otherwise it does not work
				ThreadPool.QueueUserWorkItem ((a) => {
					// The reset goes through a thread-pool hop and back, so it runs after this
					// click handler has returned.
					InvokeOnMainThread (() => {
						mailAppEnabled.State = SmtpSendingAvailable && Settings.SmtpEnabled ? NSCellStateValue.Off : NSCellStateValue.On;
						smtpEnabled.State = SmtpSendingAvailable && Settings.SmtpEnabled ? NSCellStateValue.On : NSCellStateValue.Off;
					});
				});
			}
			// On an unsupported OS this forces SMTP off even though the user just clicked it.
			Settings.SmtpEnabled = UseSmtp = SmtpSendingAvailable;
			UseCredentials = Settings.SmtpEnabled && (Settings.SmtpAuthType != Settings.SmtpAuthTypes.None);
		}

		/// <summary>
		/// Compares the major number of Environment.OSVersion against 11.
		/// </summary>
		private bool SmtpSendingAvailable {
			get {
				// requires OS X Mountain Lion or higher for ManagedSSLstream to work
				return Environment.OSVersion.Version.Major >= 11;
			}
		}
	}
}
