/*
 * End-to-end tests that start QuickMailer as a process of its own through ProgramRun and drive it
 * with input lines that the screen stub turns into hot keys, clicks, typing and drops. They check
 * what it prints, the files it leaves under its HOME's Library, and the mail that SmtpServer
 * receives. Settings written in one run are read back only when a second ProgramRun starts on the
 * same HOME. Input is handled in order, which lets Sync and Show mark points where every earlier
 * line has taken effect.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SQLite;
using Xunit;

namespace QuickMailer.Tests
{
	/// <summary>
	/// One test for each job, through the program as its start command runs it.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// The keychain file read for service QuickMailer and account QuickMailer; HomeWith puts a
		/// password there before start, so the SMTP login has one.
		/// </summary>
		const string Password = "Keychains/QuickMailer.QuickMailer";

		/// <summary>
		/// Preference lines written to QuickMailer.defaults before start;
		/// LaunchOnStartUpDialogShown=1 keeps the first-launch alert away, which is why the tests
		/// that use these pass null as its answer.
		/// </summary>
		static string [] Smtp (int port, string security, params string [] more) => new [] {
			"LaunchOnStartUpDialogShown=1", "SmtpEnabled=1", "SmtpHostname=127.0.0.1", "SmtpPort=" + port, "SmtpSecurityType=" + security,
			"SmtpUsername=user", "SmtpFromAddress=me@x.org", "SmtpFromName=Me Myself"
		}.Concat (more).ToArray ();

		static void Compose (ProgramRun app, string to, string subject, string message) =>
			app.Send ("hotkey", "type toField " + to, "type subjectField " + subject, "type messageView " + message);

		/// <summary>
		/// The second run reuses the HOME with the login item deleted and expects no answer;
		/// because no alert appears, the saved flag, not the login item, decides whether the
		/// question is asked.
		/// </summary>
		[Fact]
		public void StartDrawsTheIconAsksOnceAndKeepsTheSettings ()
		{
			var home = ProgramRun.NewFolder ();
			using (var app = new ProgramRun (home, "Yes")) {
				Assert.DoesNotContain (app.Show (), line => line.StartsWith ("window"));
				Assert.Contains (ProgramRun.Bin, File.ReadAllLines (app.Library ("Preferences/LoginItems")));
				app.Quit ();
				Assert.Contains ("LaunchOnStartUpDialogShown=1", File.ReadAllLines (app.Library ("Preferences/QuickMailer.defaults")));
			}
			File.Delete (Path.Combine (home, "Library/Preferences/LoginItems"));
			using (var app = new ProgramRun (home, null)) {
				app.Sync ();
				Assert.DoesNotContain (app.Output, line => line.StartsWith ("alert:"));
			}
		}

		/// <summary>
		/// Actions go to the window shown last, so after the settings panel opens, the first
		/// CloseClicked: hides it and the second hides the compose window; once the global shortcut
		/// box is clicked, the hot key shows nothing but NewClicked: still does.
		/// </summary>
		[Fact]
		public void ComposeWindowShowsAndHides ()
		{
			using (var app = new ProgramRun ()) {
				app.Send ("hotkey");
				app.WaitFor ("window shown: MainWindow");
				app.Send ("action cancelOperation:");
				app.WaitFor ("window hidden: MainWindow");
				app.Send ("status");
				app.WaitFor ("window shown: MainWindow");
				app.WaitFor ("draw StatusHighlighted");
				app.Send ("status 2");
				app.WaitFor ("Mail: brought to front");
				app.Send ("action SettingsButtonClicked:", "action CloseClicked:");
				app.WaitFor ("window hidden: SettingsPanel");
				app.Send ("action CloseClicked:");
				app.WaitFor ("window hidden: MainWindow");
				app.Send ("action NewClicked:");
				app.WaitFor ("window shown: MainWindow");
				app.Send ("action SettingsButtonClicked:", "click useGlobalKeyShortcutCheckBox", "action CloseClicked:", "action CloseClicked:", "hotkey");
				// Sync returns only after every earlier line has been handled, so a missing window
				// line means the hot key really did nothing.
				Assert.DoesNotContain ("window shown: MainWindow", app.Sync ());
				app.Send ("action NewClicked:");
				app.WaitFor ("window shown: MainWindow");
			}
		}

		/// <summary>
		/// Both names have a word starting with Ann; Bob Annan, with the higher recents_id, is
		/// expected first, with Annan moved to the front, and because WaitFor consumes lines in
		/// order, waiting for him before Ann also checks that order.
		/// </summary>
		[Fact]
		public void ToFieldCompletesFromRecentsAndAPickedCompletionIsThatRecipient ()
		{
			using (var app = new ProgramRun ()) {
				using (var db = new SQLiteConnection (app.Library (RuleTests.RecentsPath))) {
					db.Execute ("create table contacts (display_name text, address text, kind text, recents_id integer)");
					db.Execute ("insert into contacts values ('Ann Lee', 'ann@x.org', 'email', 1), ('Bob Annan', 'bob@x.org', 'email', 2)");
				}
				app.Send ("hotkey", "complete toField Ann");
				app.WaitFor ("Annan Bob <bob@x.org>");
				app.WaitFor ("Ann Lee <ann@x.org>");
				app.Send ("type toField Ann Lee <ann@x.org>");
				app.WaitFor ("tokens: Ann Lee");
				app.Send ("action SendClicked:");
				app.Sync ();
				Assert.StartsWith ("To: ann@x.org\n", app.Outbox [0]);
			}
		}

		/// <summary>
		/// Tab from the message view wraps round to the To field, and backtab goes back to the
		/// subject; a.txt is dropped twice, on the window and on the first view that takes drops,
		/// yet is listed once.
		/// </summary>
		[Fact]
		public void ComposeTakesSubjectMessageFocusAndDroppedAttachments ()
		{
			using (var app = new ProgramRun ()) {
				var files = new [] { app.Library ("a.txt"), app.Library ("b.txt") };
				app.Send ("hotkey", "type subjectField Plans", "type messageView See you", "key messageView tab");
				app.WaitFor ("focus: toField");
				app.Send ("key messageView backtab");
				app.WaitFor ("focus: subjectField");
				// A drag let go elsewhere adds nothing.
				app.Send ("drop window " + files [0], "drop status " + files [0] + " " + files [1], "drag window " + app.Library ("c.txt"));
				var shown = app.Show ();
				Assert.Contains ("  subjectField: Plans", shown);
				Assert.Contains ("  messageLabel:  (hidden)", shown);
				Assert.Contains ("  attachmentsField: a.txt, b.txt", shown);
				// The hint shows again once the message is empty and has lost the focus.
				app.Send ("type messageView ", "key messageView tab");
				Assert.Contains ("  messageLabel: ", app.Show ());
			}
		}

		/// <summary>
		/// The signature is on at first, so the first message ends with it and clicking
		/// useSignature leaves it off the second; the chosen sender stays, while subject, message
		/// and attachments are gone from the second message.
		/// </summary>
		[Fact]
		public void SendThroughMailWithSenderSignatureAndAttachments ()
		{
			using (var app = new ProgramRun (ProgramRun.HomeWith ("Mail/Accounts", "a@x.org\nb@x.org\n"))) {
				var attachment = app.Library ("notes.txt");
				app.Send ("hotkey", "action SettingsButtonClicked:", "click mailAppSenderAddress b@x.org", "action CloseClicked:");
				Compose (app, "ann@x.org, bob@x.org", "Plans", "See you");
				app.Send ("drop window " + attachment, "action SendClicked:");
				app.Send ("hotkey", "action SettingsButtonClicked:", "click useSignature", "action CloseClicked:", "type toField ann@x.org", "action SendClicked:");
				app.Sync ();
				var outbox = app.Outbox;
				Assert.Equal ("To: ann@x.org,bob@x.org\nFrom: b@x.org\nSubject: Plans\nAttachments: " + attachment + "\n\nSee you\n\nSent from my QuickMailer\nhttp://mailer-app.example", outbox [0]);
				Assert.Equal ("To: ann@x.org\nFrom: b@x.org\nSubject: \nAttachments: \n\n", outbox [1]);
			}
		}

		/// <summary>
		/// With SendOneEmailPerRecipient each address gets a message of its own, and each carries
		/// the attachment and the sender's name from SmtpFromName.
		/// </summary>
		[Fact]
		public void SendOverSmtpOneEmailPerRecipient ()
		{
			using (var server = new SmtpServer ("starttls"))
			using (var app = new ProgramRun (ProgramRun.HomeWith (Password, "secret"), null, Smtp (server.Port, "StartTls", "SmtpAuthType=Login", "SmtpIgnoreCertificateIssues=1", "SendOneEmailPerRecipient=1"))) {
				File.WriteAllText (app.Library ("notes.txt"), "Notes");
				Compose (app, "ann@x.org, bob@x.org", "Plans", "See you");
				app.Send ("drop window " + app.Library ("notes.txt"), "action SendClicked:");
				var messages = server.Messages (2);
				Assert.Equal (2, messages.Length);
				foreach (var to in new [] { "ann@x.org", "bob@x.org" })
					Assert.Single (messages, message => message.Contains ("\r\nTo: " + to + "\r\n"));
				foreach (var message in messages) {
					Assert.StartsWith ("X-Test: tls=True auth=True listed=False", message);
					Assert.Contains ("From: Me Myself <me@x.org>\r\n", message);
					Assert.Contains ("X-Mailer: QuickMailer 1.0\r\n", message);
					Assert.Contains ("filename=\"notes.txt\"", message);
				}
				app.WaitFor ("sound: Glass");
			}
		}

		[Fact]
		public void SmtpOptionsFollowTheSecurityAuthAndPortRules ()
		{
			using (var starttls = new SmtpServer ("starttls"))
			using (var ssl = new SmtpServer ("ssl", 465))
			using (var app = new ProgramRun (null, null, Smtp (starttls.Port, "None", "SmtpIgnoreCertificateIssues=1"))) {
				// Security None still asks for STARTTLS; a username without a password sends no AUTH.
				Compose (app, "ann@x.org", "It's \"quoted\" \\o/", "One");
				app.Send ("action SendClicked:");
				Assert.StartsWith ("X-Test: tls=True auth=False", starttls.Messages (1) [0]);
				Assert.Contains ("Subject: It's \"quoted\" \\o/\r\n", starttls.Messages (1) [0]);
				// Auto security is SSL on port 465: that server takes TLS connections only.
				app.Send ("hotkey", "action SettingsButtonClicked:", "type smtpPassword secret", "type smtpPort 465", "click smtpSecurityType Auto", "action CloseClicked:");
				Compose (app, "ann@x.org", "Two", "Two");
				app.Send ("action SendClicked:");
				Assert.Contains (" auth=True listed=False\r\n", ssl.Messages (1) [0]);
			}
		}

		/// <summary>
		/// Without SmtpIgnoreCertificateIssues the server's self-signed certificate fails, and the
		/// alert carries the error name and certificate subject; Send Anyway sends once, Always
		/// Ignore also keeps the setting, so the third message needs no answer and the setting is
		/// saved on quitting.
		/// </summary>
		[Fact]
		public void CertificateFailureOffersToSendAnywayOrToAlwaysIgnore ()
		{
			using (var server = new SmtpServer ("starttls"))
			using (var app = new ProgramRun (ProgramRun.HomeWith (Password, "secret"), null, Smtp (server.Port, "StartTls"))) {
				Compose (app, "ann@x.org", "One", "One");
				app.Send ("action SendClicked:");
				string alert = app.WaitFor ("alert: The message could not be sent.");
				Assert.Contains ("X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT", alert);
				Assert.Contains ("CN=localhost", alert);
				app.Send ("Send Anyway");
				Assert.Single (server.Messages (1));
				Compose (app, "ann@x.org", "Two", "Two");
				app.Send ("action SendClicked:");
				app.WaitFor ("alert: The message could not be sent.");
				app.Send ("Always Ignore Certificate Issues");
				Assert.Equal (2, server.Messages (2).Length);
				Compose (app, "ann@x.org", "Three", "Three");
				app.Send ("action SendClicked:");
				Assert.Equal (3, server.Messages (3).Length);
				app.WaitFor ("sound: Glass");
				app.WaitFor ("sound: Glass");
				app.Quit ();
				Assert.Contains ("SmtpIgnoreCertificateIssues=1", File.ReadAllLines (app.Library ("Preferences/QuickMailer.defaults")));
			}
		}

		/// <summary>
		/// FreePort names a port nothing listens on, so the send is refused; the address is still
		/// offered afterwards, shown as both name and address, and only the subject, remembered on
		/// send, stays in the fields.
		/// </summary>
		[Fact]
		public void AfterAFailedSendRecipientsAreOfferedAndOnlyRememberedFieldsStay ()
		{
			using (var app = new ProgramRun (null, null, Smtp (ProgramRun.FreePort (), "None", "SubjectRememberOnSend=1"))) {
				Compose (app, "ann@x.org", "Kept", "Gone");
				app.Send ("action SendClicked:");
				Assert.Contains ("Connection refused", app.WaitFor ("alert: The message could not be sent."));
				app.Send ("OK", "hotkey", "complete toField an");
				app.WaitFor ("ann@x.org <ann@x.org>");
				var shown = app.Show ();
				Assert.Contains ("  toField: ", shown);
				Assert.Contains ("  subjectField: Kept", shown);
				Assert.Contains ("  messageView: ", shown);
			}
		}

		[Fact]
		public void QuitWhileSendingAsksFirst ()
		{
			// A server that never answers keeps the message sending.
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			using (var app = new ProgramRun (null, null, Smtp (((IPEndPoint) listener.LocalEndpoint).Port, "None"))) {
				Compose (app, "ann@x.org", "One", "One");
				app.Send ("action SendClicked:", "action terminate:");
				app.WaitFor ("alert: QuickMailer is still sending. Quit anyway?");
				// Cancel leaves the program running, which is checked after Sync has let it handle
				// the answer; the same request ends it once Quit is chosen.
				app.Send ("Cancel");
				app.Sync ();
				Assert.False (app.HasExited);
				app.Send ("action terminate:");
				app.WaitFor ("alert: QuickMailer is still sending. Quit anyway?");
				app.Send ("Quit");
				app.AssertExits ();
			}
			listener.Stop ();
		}

		/// <summary>
		/// The first run changes every setting and quits, and the second run on the same HOME shows
		/// them again; pop-ups bracket the chosen item, so [Login] and [SSL] show the choices were
		/// kept.
		/// </summary>
		[Fact]
		public void SettingsPanelShowsChangesAndKeepsEverySetting ()
		{
			var home = ProgramRun.HomeWith ("Mail/Accounts", "a@x.org\nb@x.org\n");
			using (var app = new ProgramRun (home)) {
				app.Send ("hotkey", "action SettingsButtonClicked:");
				var shown = app.Show ();
				Assert.Contains ("  mailAppSenderAddress: [Auto], a@x.org, b@x.org", shown);
				Assert.Contains ("  launchOnStartupCheckBox: Off", shown);
				app.Send ("click launchOnStartupCheckBox", "click smtpEnabled", "type smtpHost mail.example.org", "type smtpPort 2525", "type smtpPassword pw",
					"click smtpAuthType Login", "click smtpSecurityType SSL", "click playSound", "type signatureField Bye", "click toClearOnSendCheckBox", "action HelpButtonClicked:");
				app.WaitFor ("open url: http://quickmailer.example/support");
				// SMTP is allowed on this Darwin version: no alert.
				Assert.DoesNotContain (app.Sync (), line => line.StartsWith ("alert:"));
				Assert.Contains (ProgramRun.Bin, File.ReadAllLines (app.Library ("Preferences/LoginItems")));
				app.Send ("action QuitButtonClicked:");
				app.AssertExits ();
			}
			using (var app = new ProgramRun (home, null)) {
				app.Send ("hotkey", "action SettingsButtonClicked:");
				var shown = app.Show ();
				foreach (var expected in new [] { "smtpEnabled: On", "smtpHost: mail.example.org", "smtpPort: 2525", "smtpPassword: pw", "smtpAuthType: Auto, MD5, Plain, [Login], None",
					"smtpSecurityType: Auto, [SSL], STARTTLS, None", "playSound: Off", "signatureField: Bye", "toClearOnSendCheckBox: Off", "launchOnStartupCheckBox: On" })
					Assert.Contains ("  " + expected, shown);
			}
		}

		/// <summary>
		/// WaitFor matches the whole line or the text followed by a space, so draw StatusUnread
		/// doesn't satisfy a wait for draw Status; once the notification is off, six seconds pass
		/// with an unread file and no unread icon is drawn.
		/// </summary>
		[Fact]
		public void IconShowsUnreadMailUntilTheNotificationIsTurnedOff ()
		{
			using (var app = new ProgramRun ()) {
				var unread = app.Library ("Mail/Inbox/Unread/1");
				File.WriteAllText (unread, "");
				app.WaitFor ("draw StatusUnread");
				File.Delete (unread);
				app.WaitFor ("draw Status");
				app.Send ("hotkey", "action SettingsButtonClicked:", "click displayUnreadNotification");
				app.Sync ();
				File.WriteAllText (unread, "");
				Thread.Sleep (6000);
				Assert.DoesNotContain ("draw StatusUnread", app.Sync ());
			}
		}
	}
}
