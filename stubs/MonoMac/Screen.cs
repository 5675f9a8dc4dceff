// Stand-in for the Mac's screen, keyboard and mouse, and for AppKit's main loop and nib loading:
// one input line is one act of a person, and what a person would see is printed a line each.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
	static class Screen
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		// [0] actions for the main thread, [1] input lines: actions run first, as on a Mac.
		static readonly BlockingCollection<object> [] queues = { new BlockingCollection<object> (), new BlockingCollection<object> () };
		static readonly List<NSWindow> windows = new List<NSWindow> ();
		static readonly List<NSObject> owners = new List<NSObject> ();
		static Thread mainThread;
		internal static readonly List<NSObject> DragDestinations = new List<NSObject> ();
		internal static NSStatusItem StatusItem;
		internal static bool ModalStopped;

		/// <summary>
		/// The window ordered front last counts as key here, whereas in AppKit ordering a window
		/// front does not by itself make it key.
		/// </summary>
		internal static NSWindow KeyWindow => windows.LastOrDefault ();

		// One line a thing seen: line breaks in a text are shown as \n.
		internal static void Print (string line) => Console.WriteLine (line.Replace ("\n", "\\n"));

		internal static void Run ()
		{
			mainThread = Thread.CurrentThread;
			var app = NSApplication.SharedApplication;
			app.Delegate = (NSApplicationDelegate) Activator.CreateInstance (Assembly.GetEntryAssembly ().GetTypes ().First (t => t.IsSubclassOf (typeof (NSApplicationDelegate))));
			new Thread (() => {
				string line;
				while ((line = Console.ReadLine ()) != null)
					queues [1].Add (line);
			}) { IsBackground = true }.Start ();
			app.Delegate.FinishedLaunching (new NSNotification ());
			while (true)
				Act (NextLine ());
		}

		// The next input line; actions that arrive before it run meanwhile, as in a modal loop.
		static string NextLine ()
		{
			while (true) {
				BlockingCollection<object>.TakeFromAny (queues, out var item);
				if (item is string line)
					return line;
				((Action) item) ();
			}
		}

		internal static void Post (Action action) => queues [0].Add (action);

		internal static void Invoke (Action action)
		{
			if (mainThread == null || Thread.CurrentThread == mainThread) {
				action ();
				return;
			}
			using (var done = new ManualResetEventSlim ()) {
				queues [0].Add ((Action) (() => {
					try {
						action ();
					} finally {
						done.Set ();
					}
				}));
				done.Wait ();
			}
		}

		internal static void Terminate ()
		{
			var app = NSApplication.SharedApplication;
			// Any reply but Now ends the request here, so Later acts like Cancel; AppKit instead
			// holds the quit until replyToApplicationShouldTerminate: is sent.
			if (app.Delegate.ApplicationShouldTerminate (app) != NSApplicationTerminateReply.Now)
				return;
			app.Delegate.WillTerminate (new NSNotification ());
			Environment.Exit (0);
		}

		internal static int RunAlert (NSAlert alert)
		{
			var titles = alert.ButtonList.Count == 0 ? new List<string> { "OK" } : alert.ButtonList.Select (b => b.Title).ToList ();
			Print ("alert: " + alert.MessageText + " | " + alert.InformativeText + " | buttons: " + string.Join (", ", titles));
			while (true) {
				int index;
				while ((index = titles.IndexOf (NextLine ())) < 0)
					Print ("press one of: " + string.Join (", ", titles));
				// A button given an action of its own no longer closes the alert: only StopModal does.
				var activated = alert.ButtonList.Count > 0 ? alert.ButtonList [index].Activated : null;
				if (activated == null)
					return 1000 + index;
				ModalStopped = false;
				activated (alert.ButtonList [index], EventArgs.Empty);
				if (ModalStopped)
					return -1000;
			}
		}

		internal static void OrderFront (NSWindow window)
		{
			if (!windows.Remove (window))
				Print ("window shown: " + window.GetType ().Name);
			windows.Add (window);
		}

		internal static void OrderOut (NSWindow window)
		{
			if (windows.Remove (window))
				Print ("window hidden: " + window.GetType ().Name);
		}

		// Creates the class registered under the nib's name and a control for each outlet of
		// the owner, then wakes them all.
		internal static void LoadNib (string nibName, NSObject owner)
		{
			var created = new List<NSObject> ();
			var root = Create (owner.GetType ().Assembly.GetTypes ().First (t => t.GetCustomAttribute<RegisterAttribute> ()?.Name == nibName), created);
			if (owner is NSWindowController controller) {
				controller.Window = (NSWindow) root;
				controller.Window.WindowController = controller;
			} else {
				((NSViewController) owner).View = (NSView) root;
			}
			// Each outlet gets a new object in its default state, and views are placed only into a
			// root that is a window, whereas a real nib connects outlets to the objects archived
			// in it, with the state set there.
			foreach (var outlet in Outlets (owner)) {
				var control = Create (outlet.PropertyType, created);
				control.Name = outlet.Name;
				if (control is NSView view)
					view.Window = root as NSWindow;
				outlet.SetValue (owner, control);
			}
			owners.Add (owner);
			foreach (var o in created)
				o.AwakeFromNib ();
			owner.AwakeFromNib ();
		}

		static NSObject Create (Type type, List<NSObject> created)
		{
			var constructor = type.GetConstructor (new [] { typeof (IntPtr) });
			var o = (NSObject) (constructor != null ? constructor.Invoke (new object [] { IntPtr.Zero }) : Activator.CreateInstance (type));
			created.Add (o);
			return o;
		}

		static IEnumerable<PropertyInfo> Outlets (NSObject owner) => owner.GetType ().GetProperties (Members).Where (p => p.IsDefined (typeof (OutletAttribute)));

		// Sends an action message: the method exported under that selector, if the target has one.
		static bool Send (NSObject target, string selector, NSObject argument)
		{
			var method = target.GetType ().GetMethods (Members).FirstOrDefault (m => m.GetCustomAttribute<ExportAttribute> ()?.Selector == selector);
			method?.Invoke (target, new object [] { argument });
			return method != null;
		}

		static NSObject Outlet (string name)
		{
			var outlet = owners.OrderBy (o => KeyWindow?.WindowController == o ? 0 : 1)
				.Select (o => o.GetType ().GetProperty (name, Members)?.GetValue (o)).FirstOrDefault (o => o != null);
			return (NSObject) outlet ?? throw new ArgumentException ("no outlet " + name);
		}

		static void Act (string line)
		{
			var words = line.Split (new [] { ' ' }, 3);
			var rest = words.Length > 2 ? words [2] : "";
			try {
				switch (words [0]) {
				case "hotkey":
					MailAppLibrary.PressHotKey ();
					break;
				case "status":
					StatusItem.View.MouseDown (new NSEvent { ClickCount = words.Length > 1 ? int.Parse (words [1]) : 1 });
					break;
				case "action":
					// The receivers tried here are the key window, its controller, the application
					// delegate and then the application; AppKit's action chain starts at the first
					// responder and asks the application before its delegate.
					var chain = new NSObject [] { KeyWindow, KeyWindow?.WindowController, NSApplication.SharedApplication.Delegate, NSApplication.SharedApplication };
					if (!chain.Any (receiver => receiver != null && Send (receiver, words [1], null)))
						Print ("no target for " + words [1]);
					break;
				case "type":
					Type (Outlet (words [1]), rest);
					break;
				case "complete":
					var tokenField = (NSTokenField) Outlet (words [1]);
					foreach (var completion in tokenField.Delegate.GetCompletionStrings (tokenField, rest, 0, -1))
						Print (completion);
					break;
				case "click":
					Click (Outlet (words [1]), rest);
					break;
				case "drop":
				case "drag":
					var target = DragDestinations.First (d => words [1] == "window" ? d is NSWindow : d is NSView);
					var files = new NSArray (line.Split (' ').Skip (2).Select (path => (NSObject) new NSString (path)).ToArray ());
					var info = new NSDraggingInfo { DraggingPasteboard = new NSPasteboard { FileNames = files } };
					// A drag let go elsewhere ends without performDragOperation:.
					foreach (var selector in new [] { "draggingEntered:", "performDragOperation:", "draggingEnded:" })
						if (words [0] == "drop" || selector != "performDragOperation:")
							Send (target, selector, info);
					break;
				case "key":
					var view = (NSView) Outlet (words [1]);
					view.Window.MakeFirstResponder (view);
					view.InterpretKeyEvents (new [] { new NSEvent { KeyCode = 0x30, ModifierFlags = rest == "backtab" ? NSEventModifierMask.ShiftKeyMask : 0 } });
					break;
				case "show":
					foreach (var window in windows) {
						Print ("window " + window.GetType ().Name + (window == KeyWindow ? " (key)" : ""));
						foreach (var outlet in Outlets (window.WindowController))
							Print ("  " + outlet.Name + ": " + Describe ((NSObject) outlet.GetValue (window.WindowController)));
					}
					break;
				default:
					Print ("unknown input: " + line);
					break;
				}
			} catch (Exception e) {
				Print ("error: " + (e.InnerException ?? e));
			}
		}

		// Typing replaces the text of the field, which gets the focus first.
		static void Type (NSObject outlet, string text)
		{
			var view = (NSView) outlet;
			view.Window?.MakeFirstResponder (view);
			if (outlet is NSTokenField tokenField) {
				var tokens = text.Split (',').Select (s => s.Trim ()).Where (s => s != "")
					.Select (s => (NSTokenField) tokenField.Delegate.GetRepresentedObject (tokenField, s)).ToArray ();
				tokenField.ObjectValue = new NSArray (tokenField.Delegate.ShouldAddObjects (tokenField, tokens, 0));
				Print ("tokens: " + Describe (tokenField));
			} else if (outlet is NSTextField textField) {
				textField.StringValue = text;
				textField.Changed?.Invoke (textField, EventArgs.Empty);
			} else {
				var textView = (NSTextView) outlet;
				textView.Value = text;
				textView.TextDidChange?.Invoke (textView, EventArgs.Empty);
			}
		}

		static void Click (NSObject outlet, string title)
		{
			if (outlet is NSPopUpButtonCell popUp) {
				popUp.SelectItemWithTitle (title);
				popUp.Activated?.Invoke (popUp, EventArgs.Empty);
			} else if (outlet is NSButtonCell cell) {
				cell.State = cell.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
				cell.Activated?.Invoke (cell, EventArgs.Empty);
			} else {
				var button = (NSButton) outlet;
				button.State = button.State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
				button.Activated?.Invoke (button, EventArgs.Empty);
			}
		}

		static string Describe (NSObject o)
		{
			var enabled = (o as NSControl)?.Enabled ?? (o as NSCell)?.Enabled ?? true;
			var hidden = (o as NSView)?.Hidden == true || (o as NSCell)?.Transparent == true || (o as NSView)?.AlphaValue == 0;
			return Value (o) + (enabled ? "" : " (disabled)") + (hidden ? " (hidden)" : "");
		}

		static string Value (NSObject o)
		{
			switch (o) {
			case NSTokenField field:
				return string.Join (", ", NSArray.FromArray<NSObject> ((NSArray) field.ObjectValue).Select (token => field.Delegate.GetDisplayString (field, token)));
			case NSPopUpButtonCell popUp:
				return string.Join (", ", popUp.Items.Select ((item, i) => i == popUp.SelectedItemIndex ? "[" + item.Title + "]" : item.Title));
			case NSTextField field:
				return field.StringValue;
			case NSTextView textView:
				return textView.Value;
			case NSButton button:
				return button.State.ToString ();
			case NSCell cell:
				return cell.State.ToString ();
			}
			return "";
		}
	}
}
