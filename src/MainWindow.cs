using System;
using System.Linq;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{	
	[Register ("MainWindow")]
	public class MainWindow : NSWindow
	{
		#region Constructors
		
		// Called when created from unmanaged code
		public MainWindow (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public MainWindow (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		public override bool CanBecomeKeyWindow {
			get {
				return true;
			}
		}
		#endregion

		// Shared initialization code
		void Initialize ()
		{
		}
		
		public override void AwakeFromNib ()
		{
			// Without registering for file names, dropped files never reach the drag handlers.
			RegisterForDraggedTypes (new string[] {NSPasteboard.NSFilenamesType});

			// set the background images of the windows (so it fades out with the windows on close
			IsOpaque = false;
			BackgroundColor = NSColor.FromPatternImage(NSImage.ImageNamed("background"));
		}

		public override bool AcceptsFirstResponder ()
		{
			return true;
		}

		[Export ("draggingEntered:")]
		NSDragOperation DraggingEntered (NSDraggingInfo sender)
		{
			// Every operation is allowed so that any dropped item is accepted.
			return NSDragOperation.Every;
		}
		
		[Export ("performDragOperation:")]
		bool PerformDragOperation (NSDraggingInfo sender)
		{
			return (WindowController as MainWindowController).PerformDragOperation (sender);
		}
		
		[Export ("draggingEnded:")]
		bool DraggingEnded (NSDraggingInfo sender)
		{
			// The drop is handled in performDragOperation: alone; a drag let go elsewhere ends here too.
			return true;
		}

		[Export ("cancelOperation:")]
		void CancelOperation (NSObject objectt)
		{
			(WindowController as MainWindowController).Hide ();
		}
		#region Private Methods
		
		void ReleaseDesignerOutlets ()
		{
		}
		
		#endregion
	}
}
