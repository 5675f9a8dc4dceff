// Stand-in for MonoMac.Foundation: the members QuickMailer calls, kept in memory and in files
// under $HOME/Library instead of the macOS frameworks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using MonoMac.AppKit;

namespace MonoMac.Foundation
{
	[AttributeUsage (AttributeTargets.Class)]
	public class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name) { Name = name; }
		public string Name { get; }
	}

	public class ExportAttribute : Attribute
	{
		public ExportAttribute (string selector) { Selector = selector; }
		public string Selector { get; }
	}

	public class ActionAttribute : ExportAttribute
	{
		public ActionAttribute (string selector) : base (selector) { }
	}

	public class OutletAttribute : Attribute { }

	public class NSObject : IDisposable
	{
		static readonly Dictionary<IntPtr, NSObject> objects = new Dictionary<IntPtr, NSObject> ();
		static long lastHandle;
		// The outlet name a nib gave this object, for the screen's output.
		internal string Name;

		public NSObject () : this (IntPtr.Zero) { }

		public NSObject (IntPtr handle)
		{
			Handle = handle != IntPtr.Zero ? handle : new IntPtr (Interlocked.Increment (ref lastHandle));
			lock (objects)
				objects [Handle] = this;
		}

		public NSObject (NSCoder coder) : this (IntPtr.Zero) { }

		public IntPtr Handle { get; }

		internal static NSObject Lookup (IntPtr handle)
		{
			lock (objects)
				return objects.TryGetValue (handle, out var value) ? value : null;
		}

		public virtual void AwakeFromNib () { }

		public void InvokeOnMainThread (Action action) => Screen.Invoke (action);

		public void Dispose ()
		{
			lock (objects)
				objects.Remove (Handle);
		}
	}

	public class NSCoder : NSObject { }

	public class NSNotification : NSObject { }

	public struct NSRange
	{
		public int Location, Length;
		public NSRange (int start, int len) { Location = start; Length = len; }
	}

	public enum NSStringEncoding : uint { UTF8 = 4 }

	public class NSString : NSObject
	{
		readonly string value;
		public NSString (string str) { value = str; }
		public static NSString FromData (NSData data, NSStringEncoding encoding) => new NSString (Encoding.UTF8.GetString (data.Bytes));
		public override string ToString () => value;
		public static implicit operator string (NSString str) => str?.value;
	}

	public class NSAttributedString : NSObject
	{
		public NSAttributedString (string str) { Value = str; }
		public string Value { get; }
	}

	public class NSData : NSObject
	{
		internal byte [] Bytes;
		public static NSData FromString (string s) => new NSData { Bytes = Encoding.UTF8.GetBytes (s) };
	}

	public class NSArray : NSObject
	{
		internal readonly NSObject [] Items;
		public NSArray () : this (new NSObject [0]) { }
		internal NSArray (NSObject [] items) { Items = items; }
		public static T [] FromArray<T> (NSArray weakArray) where T : NSObject => weakArray.Items.Cast<T> ().ToArray ();
	}

	public class NSUrl : NSObject
	{
		readonly string value;
		public NSUrl (string urlString) { value = urlString; }
		// A file URL; the stand-in keeps the path itself.
		public NSUrl (string path, bool isDir) { value = path; }
		public override string ToString () => value;
	}

	public class NSBundle : NSObject
	{
		public static readonly NSBundle MainBundle = new NSBundle ();

		// The folder of the program, which holds Info.plist and the images.
		public string BundlePath => Path.GetDirectoryName (Assembly.GetEntryAssembly ().Location);

		public NSObject ObjectForInfoDictionary (string key)
		{
			var keyElement = XDocument.Load (Path.Combine (BundlePath, "Info.plist")).Descendants ("key").FirstOrDefault (k => k.Value == key);
			return keyElement == null ? null : new NSString (((XElement) keyElement.NextNode).Value);
		}
	}

	/// <summary>
	/// The defaults live in $HOME/Library/Preferences/&lt;program&gt;.defaults, one "key=value" a
	/// line, read at the first use and written by Synchronize.
	/// </summary>
	public class NSUserDefaults : NSObject
	{
		public static readonly NSUserDefaults StandardUserDefaults = new NSUserDefaults ();
		readonly string path = Library.PathOf ("Preferences", Assembly.GetEntryAssembly ().GetName ().Name + ".defaults");
		readonly Dictionary<string, string> values = new Dictionary<string, string> ();

		NSUserDefaults ()
		{
			if (File.Exists (path))
				foreach (var line in File.ReadAllLines (path))
					values [line.Substring (0, line.IndexOf ('='))] = Regex.Replace (line.Substring (line.IndexOf ('=') + 1), @"\\(.)", m => m.Groups [1].Value == "n" ? "\n" : m.Groups [1].Value);
		}

		public bool BoolForKey (string key) => StringForKey (key) == "1";
		public int IntForKey (string key) => int.TryParse (StringForKey (key), out var value) ? value : 0;
		public string StringForKey (string key) => values.TryGetValue (key, out var value) ? value : null;
		public void SetBool (bool value, string key) => SetString (value ? "1" : "0", key);
		public void SetInt (int value, string key) => SetString (value.ToString (), key);

		public void SetString (string value, string key)
		{
			if (value == null)
				values.Remove (key);
			else
				values [key] = value;
		}

		public bool Synchronize ()
		{
			File.WriteAllLines (path, values.Select (pair => pair.Key + "=" + pair.Value.Replace ("\\", "\\\\").Replace ("\n", "\\n")));
			return true;
		}
	}

	static class Library
	{
		// A file in a folder of $HOME/Library, the folder made when missing.
		internal static string PathOf (string folder, string file)
		{
			var directory = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", folder);
			Directory.CreateDirectory (directory);
			return Path.Combine (directory, file);
		}
	}
}
