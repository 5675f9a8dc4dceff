/*
 * Sends a message by launching the bundled mailsend program and reporting the result through a
 * static event. SendMessage builds the command line with GenerateMailsendArguments, which combines
 * Settings values with the Email fields and quotes each value through Escape, then starts the
 * process without waiting. When the process exits, standard error and the certificate lines
 * collected from standard output form the error text, and a recognized OpenSSL verification code
 * is expanded from CertificateErrorDescriptions. SendingCompleted is raised on the main thread,
 * and a locked counter behind Sending tracks launched processes not yet reported.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using MonoMac.Foundation;

namespace QuickMailer
{
	public static class SmtpMailer
	{
		/// <summary>
		/// Resolved once, at type initialization, as the mailsend binary beside the entry assembly.
		/// </summary>
		static string mailsendExecutablePath = Path.GetDirectoryName (Assembly.GetEntryAssembly().Location) + "/mailsend";
		/// <summary>
		/// Sent through -H as an extra header carrying the main bundle's CFBundleVersion.
		/// </summary>
		static string MailHeader = "X-Mailer:QuickMailer " + NSBundle.MainBundle.ObjectForInfoDictionary ("CFBundleVersion").ToString();

		/// <summary>
		/// True from a successful Start until that send's completion block has run; it is read
		/// without the lock and relies on the field being volatile.
		/// </summary>
		public static bool Sending {
			get {
				return activeSenderCount > 0;
			}
		}

		/// <summary>
		/// Used only for InvokeOnMainThread, so SendingCompleted handlers run on the main thread
		/// rather than the thread raising Exited.
		/// </summary>
		static NSObject nsObject = new NSObject();

		/// <summary>
		/// Raised after each successful Start and lowered after the matching event; both changes
		/// happen under activeSenderLock, since ++ and -- are not atomic even on a volatile field.
		/// </summary>
		static volatile int activeSenderCount = 0;
		static object activeSenderLock = new object();

		/// <summary>
		/// Sent with the Process as sender; Success means exit code 0, ErrorDescription is filled
		/// regardless of Success, and Email is the instance given to SendMessage.
		/// </summary>
		public class SendingCompletedEventArgs : EventArgs
		{
			public bool Success;
			public string ErrorDescription;
			public Email Email;
		}

		public static event EventHandler<SendingCompletedEventArgs> SendingCompleted;

		/// <summary>
		/// Returns once mailsend has started; the outcome arrives later through SendingCompleted.
		/// An exception from Start reaches the caller, and no event follows.
		/// </summary>
		public static void SendMessage(Email email)
		{
			Process mailsendProcess = new Process ();
			mailsendProcess.StartInfo.FileName = mailsendExecutablePath;
			mailsendProcess.StartInfo.UseShellExecute = false;
			mailsendProcess.StartInfo.RedirectStandardError = true;
			mailsendProcess.StartInfo.RedirectStandardOutput = true;
			mailsendProcess.StartInfo.Arguments = GenerateMailsendArguments (email);
			// mailsend reads the password from its environment, which the process list doesn't show.
			mailsendProcess.StartInfo.EnvironmentVariables ["SMTP_USER_PASS"] = Settings.SmtpPassword ?? "";
			// Without this, Exited is never raised, so neither the event nor the counter decrement
			// would happen.
			mailsendProcess.EnableRaisingEvents = true;
			// Shared by the output and exit handlers through the closure; gathers the
			// certificate-related output lines.
			string certInfo = "";
			mailsendProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
				// A null line marks the end of the redirected output stream.
				if (e.Data == null)
					return;
				if (e.Data.StartsWith("Cipher:") || e.Data.StartsWith("Subject:") || e.Data.StartsWith("Certificate Subject:") || e.Data.StartsWith("Issuer:"))
					certInfo += e.Data + "\n";
			};
			mailsendProcess.Exited += delegate(object sender, EventArgs e) {
				// This waits for the standard output lines still on their way.
				mailsendProcess.WaitForExit();
				// Standard error is read whole only after exit and becomes the error text whether
				// or not the send succeeded.
				string error = mailsendProcess.StandardError.ReadToEnd();
				int numberLocation = error.IndexOf("Certificate verification error:");
				if (numberLocation != -1) {
					try {
						// The marker is 31 characters long, so the three characters after the
						// colon are parsed: for "Certificate verification error: 18" that is "
						// 18", which int.Parse accepts as 18 despite the leading space; a
						// one-digit code followed by a line break also parses. Too little
						// remaining text makes Substring throw, and the catch adds a short note
						// instead.
						int certVerificationError = int.Parse(error.Substring(numberLocation + 31, 3));
						// Unlisted codes add no explanation, but the collected certificate lines
						// are still appended.
						if (CertificateErrorDescriptions.ContainsKey(certVerificationError))
							error += CertificateErrorDescriptions[certVerificationError];
						error += "\n\nCertificate info:\n";
						error += certInfo;
					} catch {
						error += "\n(couldn't parse certificate details)";
					}
				}
				// The decrement follows the event inside the same block, so Sending is still true
				// while handlers run.
				nsObject.InvokeOnMainThread(() => { 
					if (SendingCompleted != null)
						SendingCompleted(mailsendProcess, new SendingCompletedEventArgs { 
							Success = mailsendProcess.ExitCode == 0,
							ErrorDescription = error,
							Email = email
						});
					lock (activeSenderLock)
						activeSenderCount--;
				});
				mailsendProcess.Dispose();
			};
			mailsendProcess.Start ();
			// Counted only after Start returns, so a failed launch never raises the count.
			lock (activeSenderLock)
				activeSenderCount++;
			// Output reading begins only after Start, as BeginOutputReadLine requires; standard
			// error waits for the exit handler.
			mailsendProcess.BeginOutputReadLine();
		}

		/// <summary>
		/// Builds one argument string from the global Settings and the message; user-supplied
		/// values go through Escape, while the port and fixed flags are inserted as they are.
		/// </summary>
		static string GenerateMailsendArguments (Email email)
		{
			// Both username and password must be non-blank; otherwise no -user or -auth flag is
			// added, whatever SmtpAuthType says.
			bool credentialsPresent = !string.IsNullOrWhiteSpace(Settings.SmtpUsername) && !string.IsNullOrWhiteSpace(Settings.SmtpPassword);

			string parameters = "";
			if (Settings.SmtpAuthType != Settings.SmtpAuthTypes.None && credentialsPresent)
				parameters += "-user " + Escape(Settings.SmtpUsername);

			parameters += " -v";

			// Verification is requested only when neither the global setting nor this message's
			// flag ignores certificate issues; setting TemporarilyIgnoreCertificateIssues on one
			// Email drops it for that send only.
			if (!Settings.SmtpIgnoreCertificateIssues && !email.TemporarilyIgnoreCertificateIssues)
				parameters += " -verify-certificate";

			parameters += " -smtp " + Escape(Settings.SmtpHostname);
			parameters += " -domain localhost.localdomain";
			// The header contains a space and is wrapped in double quotes rather than passed
			// through Escape.
			parameters += " -H \"" + MailHeader + "\"";
			parameters += " -port " + Settings.SmtpPort;
			// The recipient is always passed; a blank To becomes '' through Escape rather than
			// dropping -t.
			parameters += " -t " + Escape(email.To);

			if (!string.IsNullOrWhiteSpace(Settings.SmtpFromAddress))
				parameters += " -f " + Escape(Settings.SmtpFromAddress);
			if (!string.IsNullOrWhiteSpace(Settings.SmtpFromName))
				parameters += " -name " + Escape(Settings.SmtpFromName);
			// Auto chooses by port: 465 gives -ssl, and any other port, e.g. 587, gives -starttls.
			switch (Settings.SmtpSecurityType) {
			case Settings.SmtpSecurityTypes.Auto:
				if (Settings.SmtpPort == 465)
					goto case Settings.SmtpSecurityTypes.Ssl;
				else
					goto case Settings.SmtpSecurityTypes.StartTls;
			case Settings.SmtpSecurityTypes.Ssl: // SSL
				parameters += " -ssl";
				break;
			case Settings.SmtpSecurityTypes.None:
			case Settings.SmtpSecurityTypes.StartTls: // STARTTLS
				parameters += " -starttls";
				break;
			}
			// A mechanism flag is added only with credentials; None adds nothing and Auto maps to
			// plain -auth.
			if (credentialsPresent) {
				switch (Settings.SmtpAuthType) {
				case Settings.SmtpAuthTypes.None: // None
					break;
				case Settings.SmtpAuthTypes.Auto: // Auto
					parameters += " -auth";
					break;
				case Settings.SmtpAuthTypes.MD5: // CRAM-MD5
					parameters += " -auth-cram-md5";
					break;
				case Settings.SmtpAuthTypes.Login: // LOGIN
					parameters += " -auth-login";
					break;
				case Settings.SmtpAuthTypes.Plain: // PLAIN
					parameters += " -auth-plain";
					break;
				}
			}

			// Attachments is passed whole to one -attach flag; subject and body are likewise
			// skipped when blank.
			if (!string.IsNullOrWhiteSpace(email.Attachments))
				parameters += " -attach " + Escape(email.Attachments);
			if (!string.IsNullOrWhiteSpace(email.Subject))
				parameters += " -sub " + Escape(email.Subject);
			if (!string.IsNullOrWhiteSpace(email.Content))
				parameters += " -M " + Escape(email.Content);

			return parameters;
		}

		/// <summary>
		/// Wraps the text in single quotes and turns each embedded quote into '"'"', which closes
		/// the quote, adds a double-quoted quote and reopens; for it's the result is 'it'"'"'s'.
		/// </summary>
		static string Escape (string input)
		{
			// Null, empty or whitespace-only input becomes '', so a flag never lacks its value; "
			// " also collapses to ''.
			if (string.IsNullOrWhiteSpace(input))
				return "''";
			string result = input;
			result = result.Replace("'", "'\"'\"'");
			return "'" + result + "'";
		}

		/// <summary>
		/// OpenSSL X509_V verification codes mapped to a name and explanation, which the exit
		/// handler appends to the error text.
		/// </summary>
		static readonly Dictionary<int, string> CertificateErrorDescriptions = new Dictionary<int, string>
		{
			{ 0, "X509_V_OK: ok\nthe operation was successful." },
			{ 2, "X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT: unable to get issuer certificate\nthe issuer certificate of a looked up certificate could not be found. This normally means the list of trusted certificates is not complete." },
			{ 3, "X509_V_ERR_UNABLE_TO_GET_CRL: unable to get certificate CRL\nthe CRL of a certificate could not be found." },
			{ 4, "X509_V_ERR_UNABLE_TO_DECRYPT_CERT_SIGNATURE: unable to decrypt certificate's signature\nthe certificate signature could not be decrypted. This means that the actual signature value could not be determined rather than it not matching the expected value, this is only meaningful for RSA keys." },
			{ 5, "X509_V_ERR_UNABLE_TO_DECRYPT_CRL_SIGNATURE: unable to decrypt CRL's signature\nthe CRL signature could not be decrypted: this means that the actual signature value could not be determined rather than it not matching the expected value. Unused." },
			{ 6, "X509_V_ERR_UNABLE_TO_DECODE_ISSUER_PUBLIC_KEY: unable to decode issuer public key\nthe public key in the certificate SubjectPublicKeyInfo could not be read." },
			{ 7, "X509_V_ERR_CERT_SIGNATURE_FAILURE: certificate signature failure\nthe signature of the certificate is invalid." },
			{ 8, "X509_V_ERR_CRL_SIGNATURE_FAILURE: CRL signature failure\nthe signature of the certificate is invalid." },
			{ 9, "X509_V_ERR_CERT_NOT_YET_VALID: certificate is not yet valid\nthe certificate is not yet valid: the notBefore date is after the current time." },
			{ 10, "X509_V_ERR_CERT_HAS_EXPIRED: certificate has expired\nthe certificate has expired: that is the notAfter date is before the current time." },
			{ 11, "X509_V_ERR_CRL_NOT_YET_VALID: CRL is not yet valid\nthe CRL is not yet valid." },
			{ 12, "X509_V_ERR_CRL_HAS_EXPIRED: CRL has expired\nthe CRL has expired." },
			{ 13, "X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD: format error in certificate's notBefore field\nthe certificate notBefore field contains an invalid time." },
			{ 14, "X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD: format error in certificate's notAfter field\nthe certificate notAfter field contains an invalid time." },
			{ 15, "X509_V_ERR_ERROR_IN_CRL_LAST_UPDATE_FIELD: format error in CRL's lastUpdate field\nthe CRL lastUpdate field contains an invalid time." },
			{ 16, "X509_V_ERR_ERROR_IN_CRL_NEXT_UPDATE_FIELD: format error in CRL's nextUpdate field\nthe CRL nextUpdate field contains an invalid time." },
			{ 17, "X509_V_ERR_OUT_OF_MEM: out of memory\nan error occurred trying to allocate memory. This should never happen." },
			{ 18, "X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT: self signed certificate\nthe passed certificate is self signed and the same certificate cannot be found in the list of trusted certificates." },
			{ 19, "X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN: self signed certificate in certificate chain\nthe certificate chain could be built up using the untrusted certificates but the root could not be found locally." },
			{ 20, "X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY: unable to get local issuer certificate\nthe issuer certificate could not be found: this occurs if the issuer certificate of an untrusted certificate cannot be found." },
			{ 21, "X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE: unable to verify the first certificate\nno signatures could be verified because the chain contains only one certificate and it is not self signed." },
			{ 22, "X509_V_ERR_CERT_CHAIN_TOO_LONG: certificate chain too long\nthe certificate chain length is greater than the supplied maximum depth. Unused." },
			{ 23, "X509_V_ERR_CERT_REVOKED: certificate revoked\nthe certificate has been revoked." },
			{ 24, "X509_V_ERR_INVALID_CA: invalid CA certificate\na CA certificate is invalid. Either it is not a CA or its extensions are not consistent with the supplied purpose." },
			{ 25, "X509_V_ERR_PATH_LENGTH_EXCEEDED: path length constraint exceeded\nthe basicConstraints pathlength parameter has been exceeded." },
			{ 26, "X509_V_ERR_INVALID_PURPOSE: unsupported certificate purpose\nthe supplied certificate cannot be used for the specified purpose." },
			{ 27, "X509_V_ERR_CERT_UNTRUSTED: certificate not trusted\nthe root CA is not marked as trusted for the specified purpose." },
			{ 28, "X509_V_ERR_CERT_REJECTED: certificate rejected\nthe root CA is marked to reject the specified purpose." },
			{ 29, "X509_V_ERR_SUBJECT_ISSUER_MISMATCH: subject issuer mismatch\nthe current candidate issuer certificate was rejected because its subject name did not match the issuer name of the current certificate. Only displayed when the -issuer_checks option is set." },
			{ 30, "X509_V_ERR_AKID_SKID_MISMATCH: authority and subject key identifier mismatch\nthe current candidate issuer certificate was rejected because its subject key identifier was present and did not match the authority key identifier current certificate. Only displayed when the -issuer_checks option is set." },
			{ 31, "X509_V_ERR_AKID_ISSUER_SERIAL_MISMATCH: authority and issuer serial number mismatch\nthe current candidate issuer certificate was rejected because its issuer name and serial number was present and did not match the authority key identifier of the current certificate. Only displayed when the -issuer_checks option is set." },
			{ 32, "X509_V_ERR_KEYUSAGE_NO_CERTSIGN:key usage does not include certificate signing\nthe current candidate issuer certificate was rejected because its keyUsage extension does not permit certificate signing." },
			{ 50, "X509_V_ERR_APPLICATION_VERIFICATION: application verification failure\nan application specific error. Unused." }
		};
	}
}
