// Stand-in for MonoMac.AppKit: the classes and members QuickMailer calls. Nothing is drawn; what
// a person would see is printed by Screen (Screen.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
	public delegate void GlobalEventHandler (NSEvent theEvent);

	public enum NSApplicationTerminateReply { Cancel, Now, Later }
	public enum NSWindowStyle { Borderless = 0 }
	public enum NSAlertStyle { Informational = 1 }
	public enum NSCellStateValue { Off = 0, On = 1 }
	public enum NSDragOperation : uint { Every = uint.MaxValue }
	public enum NSCompositingOperation { SourceOver = 2 }
	public enum NSTokenStyle { Rounded = 1 }
	[Flags]
	public enum NSEventModifierMask : uint { ShiftKeyMask = 1 << 17 }

	public class NSApplication : NSObject
	{
		public static readonly NSApplication SharedApplication = new NSApplication ();
		public NSApplicationDelegate Delegate { get; internal set; }
		public static void Init () { }
		public static void Main (string [] args) => Screen.Run ();

		public void StopModal () => Screen.ModalStopped = true;

		[Export ("terminate:")]
		public void Terminate (NSObject sender) => Screen.Terminate ();
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void FinishedLaunching (NSObject notification) { }
		public virtual NSApplicationTerminateReply ApplicationShouldTerminate (NSApplication sender) => NSApplicationTerminateReply.Now;
		public virtual void WillTerminate (NSNotification notification) { }
	}

	public class NSEvent : NSObject
	{
		public int ClickCount { get; internal set; }
		public ushort KeyCode { get; internal set; }
		public NSEventModifierMask ModifierFlags { get; internal set; }
	}

	public class NSResponder : NSObject
	{
		public NSResponder () { }
		public NSResponder (IntPtr handle) : base (handle) { }
		public NSResponder (NSCoder coder) : base (coder) { }
		public virtual bool AcceptsFirstResponder () => true;
		public virtual bool BecomeFirstResponder () => true;
		public virtual bool ResignFirstResponder () => true;
		public virtual void InterpretKeyEvents (NSEvent [] eventArray) { }
		public virtual void MouseDown (NSEvent theEvent) { }
		public virtual void RightMouseDown (NSEvent theEvent) { }
	}

	public class NSView : NSResponder
	{
		bool needsDisplay;
		NSView nextKeyView;

		public NSView () { }
		public NSView (IntPtr handle) : base (handle) { }
		public NSView (NSCoder coder) : base (coder) { }

		public NSWindow Window { get; internal set; }
		public bool Hidden { get; set; }
		public float AlphaValue { get; set; } = 1;
		public bool WantsLayer { get; set; }
		public RectangleF Bounds { get; }
		// Animations end at once: the animator is the view itself.
		public NSView Animator => this;
		internal NSView PreviousKeyView { get; private set; }

		public NSView NextKeyView {
			get { return nextKeyView; }
			set {
				nextKeyView = value;
				value.PreviousKeyView = this;
			}
		}

		// Drawing happens on the main loop, once however often it was asked for.
		public bool NeedsDisplay {
			get { return needsDisplay; }
			set {
				if (value && !needsDisplay)
					Screen.Post (() => {
						needsDisplay = false;
						DrawRect (Bounds);
					});
				needsDisplay = value;
			}
		}

		public virtual void DrawRect (RectangleF dirtyRect) { }
		public void RegisterForDraggedTypes (string [] newTypes) => Screen.DragDestinations.Add (this);
		public virtual NSDragOperation DraggingEntered (NSDraggingInfo sender) => 0;
		public virtual bool PerformDragOperation (NSDraggingInfo sender) => false;
		public virtual void DraggingEnded (NSDraggingInfo sender) { }
	}

	public class NSControl : NSView
	{
		public EventHandler Activated;
		public bool Enabled { get; set; } = true;
		public NSObject ObjectValue { get; set; }

		public string StringValue {
			get { return ObjectValue?.ToString () ?? ""; }
			set { ObjectValue = new NSString (value); }
		}
	}

	public class NSButton : NSControl
	{
		public NSCellStateValue State { get; set; }
		public string Title { get; set; }
	}

	public class NSTextField : NSControl
	{
		public EventHandler Changed;
	}

	public class NSSecureTextField : NSTextField { }

	public class NSTokenField : NSTextField
	{
		public NSTokenField () { ObjectValue = new NSArray (); }
		public NSTokenFieldDelegate Delegate { get; set; }
	}

	public class NSTokenFieldDelegate : NSObject
	{
		public virtual NSTokenField [] ShouldAddObjects (NSTokenField tokenField, NSTokenField [] tokens, uint index) => tokens;
		public virtual string GetDisplayString (NSTokenField tokenField, NSObject representedObject) => representedObject.ToString ();
		public virtual string GetEditingString (NSTokenField tokenField, NSObject representedObject) => representedObject.ToString ();
		public virtual NSObject GetRepresentedObject (NSTokenField tokenField, string editingString) => new NSString (editingString);
		public virtual NSMenu GetMenu (NSTokenField tokenField, NSObject representedObject) => null;
		public virtual bool HasMenu (NSTokenField tokenField, NSObject representedObject) => false;
		public virtual NSTokenStyle GetStyle (NSTokenField tokenField, NSObject representedObject) => NSTokenStyle.Rounded;
		public virtual string [] GetCompletionStrings (NSTokenField tokenField, string substring, int tokenIndex, int selectedIndex) => new string [0];
	}

	public class NSMatrix : NSControl { }

	public class NSImageView : NSControl { }

	public class NSTextView : NSView
	{
		public NSTextView () { }
		public NSTextView (IntPtr handle) : base (handle) { }
		public NSTextView (NSCoder coder) : base (coder) { }

		public string Value { get; set; } = "";
		public EventHandler TextDidChange;
		public bool UsesFontPanel { get; set; }
		public NSFont Font { get; set; }
		public SizeF TextContainerInset { get; set; }
		public NSTextStorage TextStorage => new NSTextStorage (Value);
		public void SelectAll (NSObject sender) { }
		public void SetSelectedRange (NSRange charRange) { }
	}

	public class NSTextStorage : NSAttributedString
	{
		public NSTextStorage (string str) : base (str) { }
	}

	public class NSCell : NSObject
	{
		public EventHandler Activated;
		public NSCellStateValue State { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Transparent { get; set; }
	}

	public class NSButtonCell : NSCell { }

	public class NSPopUpButtonCell : NSButtonCell
	{
		internal readonly List<NSMenuItem> Items = new List<NSMenuItem> ();
		public int SelectedItemIndex { get; private set; } = -1;
		public NSMenuItem SelectedItem => SelectedItemIndex < 0 ? null : Items [SelectedItemIndex];
		public void RemoveAllItems () { Items.Clear (); SelectedItemIndex = -1; }
		public void AddItem (string title) => Items.Add (new NSMenuItem { Title = title });
		public void SelectItemAt (int index) => SelectedItemIndex = index;
		public void SelectItemWithTitle (string title) => SelectedItemIndex = Items.FindIndex (item => item.Title == title);
	}

	public class NSMenu : NSObject { }

	public class NSMenuItem : NSObject
	{
		public string Title { get; set; }
	}

	public class NSWindow : NSResponder
	{
		public NSWindow () { }
		public NSWindow (IntPtr handle) : base (handle) { }
		public NSWindow (NSCoder coder) : base (coder) { }

		public NSWindowStyle StyleMask { get; set; }
		public bool IsOpaque { get; set; }
		public NSColor BackgroundColor { get; set; }
		public float AlphaValue { get; set; } = 1;
		public NSWindow Animator => this;
		public NSWindowController WindowController { get; internal set; }
		public NSView ContentView { get; } = new NSView ();
		public NSResponder FirstResponder { get; private set; }
		public virtual bool CanBecomeKeyWindow => true;
		public bool IsKeyWindow => Screen.KeyWindow == this;
		public void MakeKeyAndOrderFront (NSObject sender) => Screen.OrderFront (this);
		public void OrderOut (NSObject sender) => Screen.OrderOut (this);
		public void RegisterForDraggedTypes (string [] newTypes) => Screen.DragDestinations.Add (this);
		public void SelectNextKeyView (NSObject sender) => MakeFirstResponder (((NSView) sender).NextKeyView);
		public void SelectPreviousKeyView (NSObject sender) => MakeFirstResponder (((NSView) sender).PreviousKeyView);

		public bool MakeFirstResponder (NSResponder responder)
		{
			if (responder == FirstResponder)
				return true;
			if (FirstResponder != null && !FirstResponder.ResignFirstResponder ())
				return false;
			FirstResponder = responder;
			if (responder != null && responder.BecomeFirstResponder ())
				Screen.Print ("focus: " + responder.Name);
			return true;
		}
	}

	public class NSPanel : NSWindow
	{
		public NSPanel (IntPtr handle) : base (handle) { }
		public NSPanel (NSCoder coder) : base (coder) { }
	}

	public class NSWindowController : NSResponder
	{
		public NSWindowController (IntPtr handle) : base (handle) { }
		public NSWindowController (NSCoder coder) : base (coder) { }
		public NSWindowController (string windowNibName) { Screen.LoadNib (windowNibName, this); }
		public NSWindow Window { get; internal set; }
		public void ShowWindow (NSObject sender) => Window.MakeKeyAndOrderFront (sender);
	}

	public class NSViewController : NSResponder
	{
		public NSViewController (IntPtr handle) : base (handle) { }
		public NSViewController (NSCoder coder) : base (coder) { }
		public NSViewController (string nibNameOrNull, NSBundle nibBundleOrNull) { Screen.LoadNib (nibNameOrNull, this); }
		public NSView View { get; internal set; }
	}

	public class NSAlert : NSObject
	{
		internal readonly List<NSButton> ButtonList = new List<NSButton> ();
		public string MessageText { get; set; }
		public string InformativeText { get; set; }
		public NSAlertStyle AlertStyle { get; set; }
		public NSButton [] Buttons => ButtonList.ToArray ();

		public NSButton AddButton (string title)
		{
			var button = new NSButton { Title = title };
			ButtonList.Add (button);
			return button;
		}

		// The first button returns 1000, the second 1001 and so on.
		public int RunModal () => Screen.RunAlert (this);
		public int RunSheetModal (NSWindow window) => Screen.RunAlert (this);
	}

	public class NSStatusBar : NSObject
	{
		public static readonly NSStatusBar SystemStatusBar = new NSStatusBar ();

		public NSStatusItem CreateStatusItem (float length) => Screen.StatusItem = new NSStatusItem ();
	}

	public class NSStatusItem : NSObject
	{
		public NSImage Image { get; set; }
		public NSView View { get; set; }
		public NSMenu Menu { get; set; }
		public void DrawStatusBarBackground (RectangleF rect, bool highlight) { }
	}

	public class NSImage : NSObject
	{
		string name;
		public SizeF Size { get; private set; }

		// Loads <name>.png from the bundle; its size is read from the PNG header.
		public static NSImage ImageNamed (string name)
		{
			var header = new byte [24];
			using (var file = File.OpenRead (Path.Combine (NSBundle.MainBundle.BundlePath, name + ".png")))
				file.Read (header, 0, header.Length);
			return new NSImage {
				name = name,
				Size = new SizeF (IPAddress.NetworkToHostOrder (BitConverter.ToInt32 (header, 16)), IPAddress.NetworkToHostOrder (BitConverter.ToInt32 (header, 20)))
			};
		}

		public void Draw (PointF point, RectangleF fromRect, NSCompositingOperation op, float delta) => Screen.Print ("draw " + name);
	}

	public class NSColor : NSObject
	{
		public static NSColor FromPatternImage (NSImage image) => new NSColor ();
	}

	public class NSFont : NSObject
	{
		public static NSFont SystemFontOfSize (float fontSize) => new NSFont ();
	}

	public class NSAnimationContext : NSObject
	{
		public static readonly NSAnimationContext CurrentContext = new NSAnimationContext ();
		public double Duration { get; set; }

		public static void RunAnimation (Action<NSAnimationContext> changes, Action completionHandler)
		{
			changes (CurrentContext);
			completionHandler ();
		}
	}

	public class NSWorkspace : NSObject
	{
		public static readonly NSWorkspace SharedWorkspace = new NSWorkspace ();

		public bool OpenUrl (NSUrl url)
		{
			Screen.Print ("open url: " + url);
			return true;
		}
	}

	public class NSSound : NSObject
	{
		string name;
		public static NSSound FromName (string name) => new NSSound { name = name };

		public bool Play ()
		{
			Screen.Print ("sound: " + name);
			return true;
		}
	}

	public class NSPasteboard : NSObject
	{
		public static readonly string NSFilenamesType = "NSFilenamesPboardType";
		internal NSArray FileNames;
		public NSObject GetPropertyListForType (string dataType) => dataType == NSFilenamesType ? FileNames : null;
	}

	public class NSDraggingInfo : NSObject
	{
		public NSPasteboard DraggingPasteboard { get; internal set; }
	}
}
