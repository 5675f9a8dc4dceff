/*
 * Unit tests that call QuickMailer's own classes inside the test process. They cover the
 * name-first completion text, the order of completions, where previous recipients are looked up,
 * how settings map to defaults keys, and how the SMTP password is kept in the keychain stub's
 * files. Store builds the SQLite stores before a test reads them, and the constructor clears the
 * recents stores so each test starts without them.
 */
using System;
using System.IO;
using System.Linq;
using MonoMac.Foundation;
using SQLite;
using Xunit;

namespace QuickMailer.Tests
{
	/// <summary>
	/// The rules beneath the jobs, run in this process with the HOME of tests.runsettings.
	/// </summary>
	public class RuleTests
	{
		internal const string RecentsPath = "Containers/com.apple.corerecents.recentsd/Data/Library/Recents/Recents";
		static readonly string Library = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library");

		/// <summary>
		/// xUnit builds a new instance for each test, so this runs before every one; the older
		/// AddressBook store is not deleted here.
		/// </summary>
		public RuleTests ()
		{
			foreach (var store in new [] { RecentsPath, "Application Support/QuickMailer/recents.db" })
				File.Delete (Path.Combine (Library, store));
		}

		static void Store (string path, string table, string rows)
		{
			path = Path.Combine (Library, path);
			Directory.CreateDirectory (Path.GetDirectoryName (path));
			using (var db = new SQLiteConnection (path)) {
				db.Execute ("create table " + table);
				// The table's name is the text before the first space, so "contacts (display_name
				// text, ...)" inserts into contacts.
				db.Execute ("insert into " + table.Substring (0, table.IndexOf (' ')) + " values " + rows);
			}
		}

		static void Recents (string rows) => Store (RecentsPath, "contacts (display_name text, address text, kind text, recents_id integer)", rows);

		/// <summary>
		/// ann starts the first name and keeps the order; ki starts Kim, which moves to the front;
		/// rb matches only the address, which then serves as the name; zz matches nothing, leaving
		/// the name-first form and GoodMatch false.
		/// </summary>
		[Fact]
		public void BestNameFirstDisplayString ()
		{
			var ann = new RecipientNSTokenField (new Recipient { DisplayName = "Ann Lee Kim", EmailAddress = "ann@x.org" });
			ann.FindBestNameFirstDisplayString ("ann");
			Assert.True (ann.GoodMatch);
			Assert.Equal ("Ann Lee Kim <ann@x.org>", ann.CompletionString);
			ann.FindBestNameFirstDisplayString ("ki");
			Assert.True (ann.GoodMatch);
			Assert.Equal ("Kim Ann Lee <ann@x.org>", ann.CompletionString);

			var bob = new RecipientNSTokenField (new Recipient { FirstName = "Bob", EmailAddress = "rb@x.org" });
			bob.FindBestNameFirstDisplayString ("rb");
			Assert.True (bob.GoodMatch);
			Assert.Equal ("rb@x.org <rb@x.org>", bob.CompletionString);
			bob.FindBestNameFirstDisplayString ("zz");
			Assert.False (bob.GoodMatch);
			Assert.Equal ("Bob <rb@x.org>", bob.CompletionString);
		}

		[Fact]
		public void CompletionsPutGoodMatchesFirstNewestFirstAndEachOnce ()
		{
			// Joanna Roe holds ann only inside a word and comes last; Ann Lee, updated in
			// QuickMailer's store after Annie Hall, comes first, and each appears once though both
			// are in two stores.
			Recents ("('Ann Lee', 'ann@x.org', 'email', 1), ('Joanna Roe', 'jo@x.org', 'email', 2), ('Annie Hall', 'annie@x.org', 'email', 3)");
			PreviousRecipients.UpdateQuickMailerRecentsDatabase (new Recipient { DisplayName = "Annie Hall", EmailAddress = "annie@x.org" });
			PreviousRecipients.UpdateQuickMailerRecentsDatabase (new Recipient { DisplayName = "Ann Lee", EmailAddress = "ann@x.org" });
			var completions = new ToTokenFieldController ().GetCompletionStrings (null, "ann", 0, -1);
			Assert.Equal (new [] { "Ann Lee <ann@x.org>", "Annie Hall <annie@x.org>", "Joanna Roe <jo@x.org>" }, completions);
		}

		[Fact]
		public void RecipientsComeFromRecentsOrElseTheOlderStoreAndFromQuickMailersOwn ()
		{
			var old = "Application Support/AddressBook/MailRecents-v4.abcdmr";
			// This store is made only if missing, since the constructor keeps it; it is read here
			// because the Recents store was deleted, and no longer once Recents exists.
			if (!File.Exists (Path.Combine (Library, old)))
				Store (old, "ZABCDMAILRECENT (ZEMAIL text, ZFIRSTNAME text, ZLASTNAME text, Z_OPT integer)", "('ann@old.org', 'Ann', 'Lee', 1), ('lee@old.org', 'Lee', 'Park', 2)");
			// Each word is looked up on its own, so a row that matches both comes twice.
			Assert.Equal (new [] { "ann@old.org", "ann@old.org", "lee@old.org" }, PreviousRecipients.FromSubstring ("ann lee").Select (r => r.EmailAddress));

			Recents ("('Ann Lee', 'ann@new.org', 'email', 1)");
			PreviousRecipients.UpdateQuickMailerRecentsDatabase (new Recipient { EmailAddress = "ann@own.org" });
			Assert.Equal (new [] { "ann@new.org", "ann@own.org" }, PreviousRecipients.FromSubstring ("ann").Select (r => r.EmailAddress));

			// Updating an address already stored changes its name and moves its time later, and
			// Single shows no second row is added.
			var first = PreviousRecipients.FromSubstringQuickMailerRecentsDatabase ("ann@own").Single ().LastEventUtc;
			PreviousRecipients.UpdateQuickMailerRecentsDatabase (new Recipient { EmailAddress = "ann@own.org", DisplayName = "Ann Own" });
			var updated = PreviousRecipients.FromSubstringQuickMailerRecentsDatabase ("ann@own").Single ();
			Assert.Equal ("Ann Own", updated.DisplayName);
			Assert.True (updated.LastEventUtc > first);
		}

		[Fact]
		public void SettingsReadAndWriteTheirKeysAndDefaults ()
		{
			var defaults = NSUserDefaults.StandardUserDefaults;
			// The Disabled keys are inverted flags, a missing port reads as 587, and unknown auth
			// and security names fall back to Auto; writing stores false under the inverted keys
			// and leaves a null signature unset.
			defaults.SetBool (true, "SmtpSslDisabled");
			defaults.SetBool (true, "DisableSmtpPlaySentSound");
			defaults.SetString (null, "SmtpPort");
			defaults.SetString ("Bogus", "SmtpAuthType");
			defaults.SetString ("Bogus", "SmtpSecurityType");
			defaults.SetString (null, "Signature");
			Settings.Read ();
			Assert.False (Settings.SmtpSsl);
			Assert.False (Settings.SmtpPlaySentSound);
			Assert.Equal (587, Settings.SmtpPort);
			Assert.Equal (Settings.SmtpAuthTypes.Auto, Settings.SmtpAuthType);
			Assert.Equal (Settings.SmtpSecurityTypes.Auto, Settings.SmtpSecurityType);

			Settings.SmtpSsl = Settings.SmtpPlaySentSound = true;
			Settings.Write ();
			Assert.False (defaults.BoolForKey ("SmtpSslDisabled"));
			Assert.False (defaults.BoolForKey ("DisableSmtpPlaySentSound"));
			Assert.Null (defaults.StringForKey ("Signature"));
			// An empty signature is the user's, not a missing one.
			Settings.Signature = "";
			Settings.Write ();
			Settings.Read ();
			Assert.Equal ("", Settings.Signature);
		}

		[Fact]
		public void PasswordIsAddedUpdatedAndRemovedWhenBlank ()
		{
			// A password of spaces or an empty one reads back as null, and a new value replaces
			// the old one in the keychain file.
			Settings.SmtpPassword = " ";
			Assert.Null (Settings.SmtpPassword);
			Settings.SmtpPassword = "one";
			Assert.Equal ("one", Settings.SmtpPassword);
			Settings.SmtpPassword = "two";
			Assert.Equal ("two", Settings.SmtpPassword);
			Settings.SmtpPassword = "";
			Assert.Null (Settings.SmtpPassword);
		}
	}
}
