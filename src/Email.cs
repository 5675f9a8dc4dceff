/*
 * Plain data for one outgoing message, read when building mailsend arguments.
 */
namespace QuickMailer
{
	public class Email
	{
		public string To;
		public string From;
		public string Subject;
		public string Content;
		public string Attachments;

		public bool TemporarilyIgnoreCertificateIssues = false;
	}
}
