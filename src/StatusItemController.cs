/*
 * Loads the status item view and links it back to this controller, exposing the main window
 * controller that handles files dropped on the icon.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	[MonoMac.Foundation.Register("StatusItemController")]
	public class StatusItemController : NSViewController
	{
		#region Constructors

		public StatusItemController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public StatusItemController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		public StatusItemController(MainWindowController dragController) : base("StatusItem", NSBundle.MainBundle)
		{
			this.dragController = dragController;
			Initialize();
		}
		#endregion
		
		//strongly typed view accessor
		public new StatusItem View {
			get {
				return (StatusItem)base.View;
			}
		}

		private MainWindowController dragController;
		public MainWindowController DragController
		{
			get
			{
				return dragController;
			}
		}

		void Initialize ()
		{
			// Reading View loads the StatusItem view, and the back link lets the view reach
			// DragController.
			View.Controller = this;
		}
	}
}
