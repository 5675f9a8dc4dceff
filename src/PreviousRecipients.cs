/*
 * Finds previously used email recipients whose name or address matches typed text, and records
 * recipients used in this app. Matches come from the system recents database, or from the older
 * address book recents file when that one is absent, with matches from the app's own recents
 * database appended. Every lookup swallows errors and returns an empty list, so a missing or
 * unreadable database adds nothing. UpdateQuickMailerRecentsDatabase writes the rows that
 * FromSubstringQuickMailerRecentsDatabase reads.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using Mono.Data.Sqlite;
using SQLite;

namespace QuickMailer
{
	public static class PreviousRecipients
	{
		public static List<Recipient> FromSubstring(string fullSubstring)
		{
			try {
				List<Recipient> recipients;
				// Only one system source is queried: the older file is read only when the newer
				// recents database does not exist.
				if (File.Exists (RecentsPath)) {
					recipients = FromSubstringRecentsDatabase (fullSubstring);
				} else {
					recipients = FromSubstringOldRecentsDatabase (fullSubstring);
				}
				// get QuickMailer stored recipients
				recipients.AddRange(FromSubstringQuickMailerRecentsDatabase (fullSubstring));
				return recipients;
			} catch {
				// Any failure, including a null argument, yields no suggestions.
				return new List<Recipient> ();
			}
		}

		static List<Recipient> FromSubstringOldRecentsDatabase (string fullSubstring)
		{		
			var recipients = new List<Recipient> ();
			try {
				// The connection is kept in a static field and reused across calls, and is
				// reopened only when it is null or no longer open.
				if (oldDatabase == null || oldDatabase.State != ConnectionState.Open) {
					oldDatabase = new SqliteConnection ("Data Source=" + OldRecentsPath);
					oldDatabase.Open ();
				}
				// Each non-blank word is queried on its own, so "ann smi" runs two queries, and a
				// contact matching both words is added once per word.
				var names = fullSubstring.Split (' ');
				foreach (var substring in names) {
					if (!string.IsNullOrWhiteSpace (substring)) {
						using (var cmd = oldDatabase.CreateCommand ()) {
							cmd.CommandText = "select ZEMAIL,ZFIRSTNAME,ZLASTNAME from ZABCDMAILRECENT where ZEMAIL like @substringy or ZFIRSTNAME like @substringy or ZLASTNAME like @substringy ORDER BY Z_OPT;";
							// The trailing % makes LIKE a prefix match on email, first name or
							// last name.
							cmd.Parameters.Add (new SqliteParameter ("substringy", substring + "%"));
							using (var reader = cmd.ExecuteReader ()) {
								while (reader.Read ()) {
									var recipient = new Recipient {
										EmailAddress = (reader.IsDBNull (0)) ? "" : reader.GetString(0),
										FirstName = (reader.IsDBNull (1)) ? "" : reader.GetString (1),
										LastName = (reader.IsDBNull (2)) ? "" : reader.GetString (2)
									};
									recipients.Add (recipient);
								}
							}
						}
					}
				}
			} catch {}
			return recipients;
		}

		/// <summary>
		/// The class and property names match the system table and its columns, because sqlite-net
		/// maps them by name.
		/// </summary>
		class contacts
		{
			public string display_name { get; set; }
			public string address { get; set; }
			public string kind { get; set; }
			public int recents_id { get; set; }
		}

		static List<Recipient> FromSubstringRecentsDatabase (string fullSubstring)
		{		
			List<Recipient> recipients = new List<Recipient> ();
			try {
				using (var db = new SQLiteConnection (RecentsPath)) {
					// The whole text is used unsplit: the display name must contain it or the
					// address must start with it, and the newest entries come first.
					var recents = db.Table<contacts> ().Where (c =>	
			                         c.kind == "email" && 
			                         (c.display_name.Contains (fullSubstring) || c.address.StartsWith (fullSubstring))
					).OrderByDescending (c => c.recents_id);
					// Count runs the query once to size the list, and the loop runs it again.
					recipients = new List<Recipient> (recents.Count ());
					foreach (var email in recents) {
						recipients.Add(new Recipient{ EmailAddress = email.address, DisplayName = email.display_name ?? "" });
					}
				}
			} catch {}
			return recipients;
		}
		
		static readonly string OldRecentsPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), 
		                                                      "Library/Application Support/AddressBook/MailRecents-v4.abcdmr");		
		static readonly string RecentsPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), 
		                                                   "Library/Containers/com.apple.corerecents.recentsd/Data/Library/Recents/Recents");
		static readonly string QuickMailerPath = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), 
		                                                   "Library/Application Support/QuickMailer/");
		static readonly string QuickMailerRecentsPath = QuickMailerPath + "recents.db";
		static SqliteConnection oldDatabase = null;

		public static List<Recipient> FromSubstringQuickMailerRecentsDatabase (string fullSubstring)
		{
			try {
				using (var db = new SQLiteConnection (QuickMailerRecentsPath)) {
					var recents = db.Table<Recipient> ().Where (c =>	
			                         (c.DisplayName.Contains (fullSubstring) || c.EmailAddress.StartsWith (fullSubstring))
					);
					// Rows come back unordered and unsplit on spaces, unlike the old database
					// lookup.
					return new List<Recipient> (recents);
				}
			} catch {}
			return new List<Recipient> ();
		}
		
		public static void UpdateQuickMailerRecentsDatabase (Recipient recipient)
		{
			try {
				if (!Directory.Exists (QuickMailerPath) ) {
					Directory.CreateDirectory (QuickMailerPath);
				}
				using (var db = new SQLiteConnection (QuickMailerRecentsPath)) {
					db.CreateTable<Recipient> ();
					recipient.LastEventUtc = DateTime.UtcNow;
					// Zero rows updated means the recipient is not stored yet, so it is inserted
					// with the new timestamp.
					if (db.Update (recipient) == 0) {
						db.Insert (recipient);
					}
				}
			} catch {
			}
		}
	}
}
