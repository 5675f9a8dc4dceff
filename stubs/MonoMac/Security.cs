// Stand-in for MonoMac.Security's keychain: each generic password is a file in
// $HOME/Library/Keychains named after its service and account.
using System.IO;
using MonoMac.Foundation;

namespace MonoMac.Security
{
	public enum SecKind { GenericPassword }

	public enum SecStatusCode { Success = 0, DuplicateItem = -25299, ItemNotFound = -25300 }

	public class SecRecord
	{
		public SecRecord (SecKind secKind) { }
		public string Service { get; set; }
		public string Account { get; set; }
		public NSData ValueData { get; set; }
		internal string FilePath => Library.PathOf ("Keychains", Service + "." + Account);
	}

	public static class SecKeyChain
	{
		public static SecRecord QueryAsRecord (SecRecord query, out SecStatusCode result)
		{
			result = File.Exists (query.FilePath) ? SecStatusCode.Success : SecStatusCode.ItemNotFound;
			if (result != SecStatusCode.Success)
				return null;
			return new SecRecord (SecKind.GenericPassword) { Service = query.Service, Account = query.Account, ValueData = new NSData { Bytes = File.ReadAllBytes (query.FilePath) } };
		}

		public static SecStatusCode Add (SecRecord record) => File.Exists (record.FilePath) ? SecStatusCode.DuplicateItem : Write (record);

		/// <summary>
		/// Writes under the service and account of attributesToUpdate rather than those of the
		/// query, while the keychain changes the item the query matched.
		/// </summary>
		public static SecStatusCode Update (SecRecord query, SecRecord attributesToUpdate) => File.Exists (query.FilePath) ? Write (attributesToUpdate) : SecStatusCode.ItemNotFound;

		public static SecStatusCode Remove (SecRecord record)
		{
			if (!File.Exists (record.FilePath))
				return SecStatusCode.ItemNotFound;
			File.Delete (record.FilePath);
			return SecStatusCode.Success;
		}

		static SecStatusCode Write (SecRecord record)
		{
			File.WriteAllBytes (record.FilePath, record.ValueData.Bytes);
			return SecStatusCode.Success;
		}
	}
}
