/*
 * Draws the menu bar status icon as a custom view and turns clicks and file drops on it into app
 * actions. AwakeFromNib creates the system status item and installs this view in it. DrawRect
 * picks the icon from the unread count and highlight state. Clicks raise OnMouseDown, and drops go
 * to the MainWindowController held by Controller, which must be set before any drop arrives.
 */
using System;
using MonoMac.AppKit;
using System.Drawing;

namespace QuickMailer
{
	[MonoMac.Foundation.Register("StatusItem")]
	public class StatusItem : NSView
	{
		private bool highlighted = false;
		public bool Highlighted
		{
			get
			{
				return highlighted;
			}
			set
			{
				highlighted = value;
				// Any change triggers a redraw so the highlight shows at once.
				NeedsDisplay = true;
			}
		}
		/// <summary>
		/// Cached from the first icon drawn and reused for every icon variant after that.
		/// </summary>
		private SizeF iconSize;
		public event EventHandler OnMouseDown;
		public StatusItemController Controller;
		public NSStatusItem statusItem;
		public StatusItem (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[MonoMac.Foundation.Export ("initWithCoder:")]
		public StatusItem (MonoMac.Foundation.NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{
		}

		public override void AwakeFromNib()
		{
			base.AwakeFromNib();

			var menu = new NSMenu();
			var statusImage = NSImage.ImageNamed("Status");
			// The width comes from the base Status image, so the item is sized to that icon.
			statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(statusImage.Size.Width);
			statusItem.Image = statusImage;
			statusItem.View = this;
			statusItem.Menu = menu;
			NeedsDisplay = true;
			// Redraws when the unread count changes so the icon switches between variants.
			UnreadMailMonitor.UnreadMailCountChanged += (sender, e) => NeedsDisplay = true;

			RegisterForDraggedTypes(new string[] { NSPasteboard.NSFilenamesType });
		}

		[MonoMac.Foundation.Export("draggingEntered:")]
		public override NSDragOperation DraggingEntered(NSDraggingInfo sender)
		{
			return NSDragOperation.Every;
		}

		[MonoMac.Foundation.Export ("performDragOperation:")]
		public override bool PerformDragOperation (NSDraggingInfo sender)
		{
			return Controller.DragController.PerformDragOperation(sender);
		}

		[MonoMac.Foundation.Export ("draggingEnded:")]
		public override void DraggingEnded (NSDraggingInfo sender)
		{
			Controller.DragController.PerformDragOperation(sender); //this is a hack. For some reason, after 10.9 PerformDragOperation fires before the images have finished drop animating
		}

		public override void DrawRect(RectangleF dirtyRect)
		{
			base.DrawRect(dirtyRect);

			statusItem.DrawStatusBarBackground(dirtyRect, highlighted);

			var imageName = "Status";
			// Unread wins over highlight: with 3 unread and the item highlighted, the name is
			// StatusUnread.
			if (UnreadMailMonitor.Count > 0)
			{
				imageName += "Unread";
			}
			else if (highlighted)
			{
				imageName += "Highlighted";
			}

			var icon = NSImage.ImageNamed(imageName);
			if (iconSize.Width == 0)
			{
				iconSize = icon.Size;
			}
			// Centers the icon: bounds 22 wide and an icon 16 wide give x = 3.
			var position = new PointF((Bounds.Width - iconSize.Width) / 2, (Bounds.Height - iconSize.Height) / 2);
			icon.Draw(position, new RectangleF(PointF.Empty, iconSize), NSCompositingOperation.SourceOver, 1);
		}

		public override void RightMouseDown(NSEvent theEvent)
		{
			HandleMouseClick(theEvent);
		}

		public override void MouseDown(NSEvent theEvent)
		{
			HandleMouseClick(theEvent);
		}

		private void HandleMouseClick(NSEvent theEvent)
		{
			// A repeated click on an already highlighted item brings the mail app forward instead
			// of raising OnMouseDown.
			if (theEvent.ClickCount > 1 && Highlighted)
			{
				MailApp.BringToFront();
			}
			else
			{
				highlighted = true;
				NeedsDisplay = true;
				if (OnMouseDown != null)
				{
					OnMouseDown(this, new EventArgs());
				}
			}
		}
	}
}
