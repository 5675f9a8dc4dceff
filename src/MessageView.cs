/*
 * A message-body text view that shows a placeholder label while it is empty. It fades the label
 * out on focus and back in when focus leaves, and makes Tab and Shift-Tab move between key views
 * instead of inserting a tab.
 */
using System;
using System.Drawing;
using MonoMac.Foundation;
using MonoMac.AppKit;

namespace QuickMailer
{
	[Register ("MessageView")]
	public class MessageView : NSTextView
	{
		/// <summary>
		/// Must be set before the text changes or focus moves, because the overrides below use it.
		/// </summary>
		public NSTextField MessageLabel;

		public MessageView (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
		
		[Export ("initWithCoder:")]
		public MessageView (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
		
		void Initialize ()
		{			
		}
		
		public override void AwakeFromNib ()
		{	
			UsesFontPanel = false;
			Font = NSFont.SystemFontOfSize (13);
			TextContainerInset = new SizeF (-2, 2);
			this.TextDidChange += delegate
			{
				// Shows the placeholder only when the text storage is empty.
				if (String.IsNullOrEmpty (((NSAttributedString)TextStorage).Value))
					MessageLabel.Hidden = false;
				else 
					MessageLabel.Hidden = true;
			};
		}

		public override bool BecomeFirstResponder ()
		{
			// Fade out message-label.
			NSAnimationContext.CurrentContext.Duration = 0.1f;
			MessageLabel.Animator.AlphaValue = 0;
			// Select the entire text-block
			SelectAll (this);

			return base.BecomeFirstResponder ();
		}

		public override bool ResignFirstResponder ()
		{
			// Fade in the message-label.
			NSAnimationContext.CurrentContext.Duration = 0.1f;
			MessageLabel.Animator.AlphaValue = 1;
			// Clears the selection that BecomeFirstResponder made.
			SetSelectedRange (new NSRange (0, 0));

			return base.ResignFirstResponder ();
		}

		public override void InterpretKeyEvents (NSEvent[] eventArray)
		{
			if (eventArray[0].KeyCode == 0x30) { //Tab key
				// Shift held means focus goes to the previous key view; otherwise it goes to the
				// next one.
				if (((int)eventArray[0].ModifierFlags & (int)NSEventModifierMask.ShiftKeyMask) ==
					(int)NSEventModifierMask.ShiftKeyMask)
					Window.SelectPreviousKeyView (this);
				else
					Window.SelectNextKeyView (this);
			} else {
				base.InterpretKeyEvents (eventArray);
			}
		}
	}
}
