/*
 * Holds the app's preferences as static state shared across the program. Read loads them from
 * NSUserDefaults and fills in defaults where a key is missing or cannot be parsed. Write stores
 * them back and synchronizes. The SMTP password bypasses both and goes to the keychain through a
 * shared generic-password record on every get and set. Read must run before other code relies on
 * these values, since until then they hold their type defaults.
 */
using System;
using MonoMac.Foundation;
using Security = MonoMac.Security;

namespace QuickMailer
{
	public class Settings
	{
		/// <summary>
		/// Used when no signature is stored; Write skips storing it while it is unchanged, so the
		/// key stays absent.
		/// </summary>
		private readonly static string DefaultSignature = "\n\nSent from my QuickMailer\nhttp://mailer-app.example";
		/// <summary>
		/// One record serves both as the keychain query and as the item that is added or updated;
		/// the password setter overwrites its ValueData.
		/// </summary>
		private readonly static Security.SecRecord KeychainRecord = new Security.SecRecord(Security.SecKind.GenericPassword) { Service = "QuickMailer", Account = "QuickMailer" };
		public static bool DisableUnreadNotification { get; set; }
		public static bool DisableGlobalKeyboardShortcut { get; set; }
		public static bool LaunchOnStartUpDialogShown { get; set; }
		public static bool ToRememberOnSend { get; set; }
		public static bool SubjectRememberOnSend { get; set; }
		public static bool MessageRememberOnSend { get; set; }
		public static bool AttachmentsRememberOnSend { get; set; }
		public static string Signature { get; set; }
		public static bool DisableSignature { get; set; }
		public static bool SendOneEmailPerRecipient { get; set; }
		public static string MailAppFromAddress { get; set; }
		public static bool SmtpEnabled { get; set; }
		public enum SmtpAuthTypes
		{
			Auto,
			MD5,
			Plain,
			Login,
			None
		}
		public static SmtpAuthTypes SmtpAuthType { get; set; }
		public static string SmtpHostname { get; set; }
		public static int SmtpPort { get; set; }
		public enum SmtpSecurityTypes
		{
			Auto,
			Ssl,
			StartTls,
			None
		}
		public static SmtpSecurityTypes SmtpSecurityType { get; set; }
		/// <summary>
		/// A plain field, persisted inverted under SmtpSslDisabled so that a missing key reads as
		/// SSL on.
		/// </summary>
		public static bool SmtpSsl;
		public static string SmtpFromAddress { get; set; }
		public static string SmtpFromName { get; set; }
		public static string SmtpUsername { get; set; }
		public static bool SmtpIgnoreCertificateIssues { get; set; }
		public static string SmtpPassword
		{ 
			get
			{
				Security.SecStatusCode resultCode;
				var existingLoggins = Security.SecKeyChain.QueryAsRecord(KeychainRecord, out resultCode);

				// Any non-success status, including no stored item, yields null rather than an
				// error.
				if (resultCode == Security.SecStatusCode.Success)
				{
					return NSString.FromData(existingLoggins.ValueData, NSStringEncoding.UTF8);
				}
				return null;
			}
			set
			{
				// Null, empty or whitespace-only input deletes the stored password instead of
				// saving it.
				if (string.IsNullOrWhiteSpace(value))
				{
					Security.SecKeyChain.Remove(KeychainRecord);
				}
				else
				{
					KeychainRecord.ValueData = NSData.FromString(value);

					// Adds a new item when the keychain returns no usable password, and otherwise
					// updates the existing one in place.
					if (string.IsNullOrWhiteSpace(SmtpPassword))
					{
						Security.SecKeyChain.Add(KeychainRecord);
					}
					else
					{
						Security.SecKeyChain.Update(KeychainRecord, KeychainRecord);
					}
				}
			}
		}
		public static bool SmtpPlaySentSound { get; set; }

		public Settings()
		{
		}

		/// <summary>
		/// Missing boolean keys read as false, so each flag without an inverted key name defaults
		/// to off.
		/// </summary>
		public static void Read()
		{
			DisableUnreadNotification = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(DisableUnreadNotification));
			DisableGlobalKeyboardShortcut = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(DisableGlobalKeyboardShortcut));
			LaunchOnStartUpDialogShown = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(LaunchOnStartUpDialogShown));

			ToRememberOnSend = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(ToRememberOnSend));
			SubjectRememberOnSend = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(SubjectRememberOnSend));
			MessageRememberOnSend = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(MessageRememberOnSend));
			AttachmentsRememberOnSend = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(AttachmentsRememberOnSend));

			// StringForKey gives null for a missing key, which falls back to the default
			// signature; an empty stored string is kept as it is.
			Signature = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(Signature));
			if (Signature == null)
			{
				Signature = DefaultSignature;
			}
			DisableSignature = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(DisableSignature));

			SendOneEmailPerRecipient = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(SendOneEmailPerRecipient));
			MailAppFromAddress = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(MailAppFromAddress));

			SmtpEnabled = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(SmtpEnabled));
			SmtpAuthType = SmtpAuthTypes.Auto;
			try
			{
				// Enum.Parse throws on a null or unrecognised name, and the empty catch leaves the
				// Auto value set just above.
				SmtpAuthType = (SmtpAuthTypes)Enum.Parse(typeof(SmtpAuthTypes), NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpAuthType)));
			}
			catch { }
			SmtpSecurityType = SmtpSecurityTypes.Auto;
			try
			{
				SmtpSecurityType = (SmtpSecurityTypes)Enum.Parse(typeof(SmtpSecurityTypes), NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpSecurityType)));
			}
			catch { }
			SmtpHostname = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpHostname));
			// IntForKey returns 0 for a missing key, so 0 maps to 587: an unset key gives 587,
			// while a stored 465 stays 465.
			SmtpPort = 587;
			var port = NSUserDefaults.StandardUserDefaults.IntForKey(nameof(SmtpPort));
			SmtpPort = port == 0 ? SmtpPort : port;
			// Stored as a disabled flag because BoolForKey reads a missing key as false, which
			// makes SSL on by default.
			SmtpSsl = !NSUserDefaults.StandardUserDefaults.BoolForKey("SmtpSslDisabled");
			SmtpFromAddress = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpFromAddress));
			SmtpFromName = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpFromName));
			SmtpUsername = NSUserDefaults.StandardUserDefaults.StringForKey(nameof(SmtpUsername));
			// Same inversion: the sent sound plays unless DisableSmtpPlaySentSound was saved as
			// true.
			SmtpPlaySentSound = !NSUserDefaults.StandardUserDefaults.BoolForKey("DisableSmtpPlaySentSound");
			SmtpIgnoreCertificateIssues = NSUserDefaults.StandardUserDefaults.BoolForKey(nameof(SmtpIgnoreCertificateIssues));
		}

		/// <summary>
		/// The password is not written here, because its setter already saved it to the keychain.
		/// </summary>
		public static void Write()
		{
			NSUserDefaults.StandardUserDefaults.SetBool(DisableUnreadNotification, nameof(DisableUnreadNotification));
			NSUserDefaults.StandardUserDefaults.SetBool(DisableGlobalKeyboardShortcut, nameof(DisableGlobalKeyboardShortcut));
			NSUserDefaults.StandardUserDefaults.SetBool(LaunchOnStartUpDialogShown, nameof(LaunchOnStartUpDialogShown));

			NSUserDefaults.StandardUserDefaults.SetBool(ToRememberOnSend, nameof(ToRememberOnSend));
			NSUserDefaults.StandardUserDefaults.SetBool(SubjectRememberOnSend, nameof(SubjectRememberOnSend));
			NSUserDefaults.StandardUserDefaults.SetBool(MessageRememberOnSend, nameof(MessageRememberOnSend));
			NSUserDefaults.StandardUserDefaults.SetBool(AttachmentsRememberOnSend, nameof(AttachmentsRememberOnSend));

			if (Signature != DefaultSignature)
			{
				NSUserDefaults.StandardUserDefaults.SetString(Signature, nameof(Signature));
			}
			NSUserDefaults.StandardUserDefaults.SetBool(DisableSignature, nameof(DisableSignature));

			NSUserDefaults.StandardUserDefaults.SetBool(SendOneEmailPerRecipient, nameof(SendOneEmailPerRecipient));
			NSUserDefaults.StandardUserDefaults.SetString(MailAppFromAddress, nameof(MailAppFromAddress));

			NSUserDefaults.StandardUserDefaults.SetBool(SmtpEnabled, nameof(SmtpEnabled));
			// Enums are saved by name, which matches the Enum.Parse calls in Read.
			NSUserDefaults.StandardUserDefaults.SetString(SmtpAuthType.ToString(), nameof(SmtpAuthType));
			NSUserDefaults.StandardUserDefaults.SetString(SmtpSecurityType.ToString(), nameof(SmtpSecurityType));
			NSUserDefaults.StandardUserDefaults.SetString(SmtpHostname, nameof(SmtpHostname));
			NSUserDefaults.StandardUserDefaults.SetInt(SmtpPort, nameof(SmtpPort));
			NSUserDefaults.StandardUserDefaults.SetBool(!SmtpSsl, "SmtpSslDisabled");
			NSUserDefaults.StandardUserDefaults.SetString(SmtpFromAddress, nameof(SmtpFromAddress));
			NSUserDefaults.StandardUserDefaults.SetString(SmtpFromName, nameof(SmtpFromName));
			NSUserDefaults.StandardUserDefaults.SetString(SmtpUsername, nameof(SmtpUsername));
			NSUserDefaults.StandardUserDefaults.SetBool(!SmtpPlaySentSound, "DisableSmtpPlaySentSound");
			NSUserDefaults.StandardUserDefaults.SetBool(SmtpIgnoreCertificateIssues, nameof(SmtpIgnoreCertificateIssues));
			// Forces the defaults to be written out now rather than at the system's next periodic
			// save.
			NSUserDefaults.StandardUserDefaults.Synchronize();
		}
	}
}
