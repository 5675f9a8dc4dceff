/*
 * Wraps a Recipient for address completion in a token field, deriving a display name and "name
 * <address>" strings. FindBestNameFirstDisplayString must run with the typed text before
 * BestNameFirstDisplayString, CompletionString or GoodMatch are read, since only it sets them.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	[Register("Recipient")]
	public class RecipientNSTokenField : NSTokenField
	{
		public RecipientNSTokenField(Recipient recipient)
		{
			Recipient = recipient;
		}

		public string BestNameFirstDisplayString { get; private set; }

		public string CompletionString { get; private set; }

		public string DisplayName
		{
			get
			{
				// Falls back from the recipient's display name to the first and last name, then to
				// the bare email address.
				return String.IsNullOrWhiteSpace(Recipient.DisplayName) ?
						String.IsNullOrWhiteSpace(FullName) ?
							EmailAddress :
							FullName :
					Recipient.DisplayName;
			}
		}

		public string EmailAddress
		{
			get { return Recipient.EmailAddress; }
		}

		public string FirstName
		{
			get { return Recipient.FirstName; }
		}

		public string FullName
		{
			get
			{
				// Trim drops the joining space when either part is missing.
				string fullName = (String.IsNullOrWhiteSpace(FirstName) ? "" : FirstName) +
						" " + (String.IsNullOrWhiteSpace(LastName) ? "" : LastName);
				return fullName.Trim();
			}
		}

		public bool GoodMatch { get; private set;}

		public DateTime LastEventUTC
		{
			get { return Recipient.LastEventUtc; }
		}

		public string LastName
		{
			get { return Recipient.LastName; }
		}

		public Recipient Recipient { get; private set; }

		public string StringValue
		{
			get
			{
				return "" + DisplayName + " <" + EmailAddress + ">";
			}
		}

		public void FindBestNameFirstDisplayString(string substring)
		{
			GoodMatch = true;

			string dn = DisplayName;
			// A display name that already starts with the typed text is used unchanged.
			if (!dn.StartsWith(substring, StringComparison.InvariantCultureIgnoreCase))
			{
				// Find the first name that matches.
				GoodMatch = false;
				string[] parts = dn.Split(' ');
				int i;
				// Starts at the second word, since the whole-name check covers the first.
				for (i = 1 ; (i < parts.Length) && !parts[i].StartsWith(substring, StringComparison.CurrentCultureIgnoreCase) ; i++)
				{
				}
				GoodMatch = i < parts.Length;

				if (GoodMatch)
				{
					// Put the name the point that makes it first in text field
					string v = parts[i];
					int j = 0;
					while (j < parts.Length)
					{
						v += " " + parts[j];
						// Appends every other word in order, skipping index i; for "Ann Marie Lee"
						// and "Le", v becomes "Lee Ann Marie".
						j += (j + 1 == i) ? 2 : 1;
					}
					BestNameFirstDisplayString = v;
					CompletionString = "" + BestNameFirstDisplayString + " <" + EmailAddress + ">";
					return;
				}
				else
				{
					// With no matching word, an email prefix match makes the address the display
					// string.
					GoodMatch = (EmailAddress != null) && EmailAddress.StartsWith(substring, StringComparison.InvariantCultureIgnoreCase);
					if (GoodMatch)
					{
						BestNameFirstDisplayString = EmailAddress;
						CompletionString = "" + BestNameFirstDisplayString + " <" + EmailAddress + ">";
						return;
					}
				}
			}
			// Also reached with GoodMatch false when nothing matched.
			BestNameFirstDisplayString = dn;
			CompletionString = "" + BestNameFirstDisplayString + " <" + EmailAddress + ">";
			return;
		}
	}
}
