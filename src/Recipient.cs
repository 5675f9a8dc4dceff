/*
 * One SQLite row of a person's names and last event time, keyed by email address.
 */
using System;
using SQLite;

namespace QuickMailer
{
	public class Recipient
	{
		public DateTime LastEventUtc { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string DisplayName { get; set; }
		[PrimaryKey]
		public string EmailAddress { get; set; }
	}
}
