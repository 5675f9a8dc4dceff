/*
 * Supplies the recipient token field with autocompletion and token display drawn from previously
 * used recipients. GetCompletionStrings rebuilds a map from completion string to token object on
 * each call. GetRepresentedObject later looks up the chosen string in that map and creates a plain
 * address recipient when the string is absent.
 */
using System.Collections.Generic;
using System.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace QuickMailer
{
	public class ToTokenFieldController : NSTokenFieldDelegate
	{
		/// <summary>
		/// Shared between GetCompletionStrings and GetRepresentedObject; its contents reflect only
		/// the most recent completion request.
		/// </summary>
		Dictionary<string, RecipientNSTokenField> completions = new Dictionary<string, RecipientNSTokenField>();

		public ToTokenFieldController ()
		{
		}

		public override NSTokenField[] ShouldAddObjects(NSTokenField tokenField, NSTokenField[] tokens, uint index)
		{
			return tokens;
		}

		public override string GetDisplayString(NSTokenField tokenField, NSObject representedObject)
		{
			return (representedObject as RecipientNSTokenField).DisplayName;
		}

		public override string GetEditingString(NSTokenField tokenField, NSObject representedObject)
		{
			// While editing, a token shows its raw address rather than its display name.
			return (representedObject as RecipientNSTokenField).EmailAddress;
		}

		public override NSObject GetRepresentedObject(NSTokenField tokenField, string editingString)
		{
			if (completions.ContainsKey(editingString))
			{
				return completions[editingString];
			}
			// Typed text with no matching completion becomes a recipient whose address is that
			// text.
			return new RecipientNSTokenField (new Recipient { EmailAddress = editingString });
		}

		public override NSMenu GetMenu(NSTokenField tokenField, NSObject representedObject)
		{
			// Tokens get no context menu.
			return null;
		}

		public override bool HasMenu(NSTokenField tokenField, NSObject representedObject)
		{
			return false;
		}

		public override NSTokenStyle GetStyle(NSTokenField tokenField, NSObject representedObject)
		{
			return NSTokenStyle.Rounded;
		}

		public override string[] GetCompletionStrings(NSTokenField tokenField, string substring, int tokenIndex, int selectedIndex)
		{
			completions.Clear();
			var results = PreviousRecipients.FromSubstring(substring);
			var goodMatches = new List<RecipientNSTokenField>(results.Count);
			var other = new List<RecipientNSTokenField>(results.Count);
			// For duplicate completion strings the first token is kept; a later duplicate only
			// raises the kept recipient's LastEventUtc when the duplicate is newer.
			foreach (var recipient in results)
			{
				var recipientTokenField = new RecipientNSTokenField(recipient);
				recipientTokenField.FindBestNameFirstDisplayString(substring); //generates display string so the completions text boxes format nicely

				//add items to list ordered by whether they were a good match or not
				if (!completions.ContainsKey(recipientTokenField.CompletionString))
				{
					completions.Add(recipientTokenField.CompletionString, recipientTokenField);
					if (recipientTokenField.GoodMatch)
					{
						goodMatches.Add(recipientTokenField);
					}
					else
					{
						other.Add(recipientTokenField);
					}
				}
				else if (completions[recipientTokenField.CompletionString].LastEventUTC < recipientTokenField.LastEventUTC)
				{
					completions[recipientTokenField.CompletionString].Recipient.LastEventUtc = recipientTokenField.LastEventUTC;
				}
			}

			//last sent to results are more relevant
			goodMatches = goodMatches.OrderByDescending(r => r.LastEventUTC).ToList();
			other = other.OrderByDescending(r => r.LastEventUTC).ToList();

			// Good matches come before the others, and each group is already newest first: good A
			// from yesterday, good B from today and other C from today give B, A, C.
			goodMatches.AddRange(other);
			var completionStrings = new string[goodMatches.Count];
			for (int i = 0; i < goodMatches.Count; i++)
			{
				completionStrings[i] = goodMatches[i].CompletionString;
			}
			return completionStrings;
		}
	}
}
