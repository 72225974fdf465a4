/*
 * Flips IsOn on each mouse-up inside the view and then raises OnSwitchChanged, so handlers read
 * the new value.
 */
using System;
using AppKit;
using Foundation;

namespace VisionExchangeApp.Controls
{
	[Register("SwitchControl")]
	public class SwitchControl : NSView
	{
		public bool IsOn { get; set; }

		public event EventHandler OnSwitchChanged;

		public override void MouseUp(NSEvent theEvent)
		{
			IsOn = !IsOn;
			OnSwitchChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
