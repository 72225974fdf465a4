/*
 * Registers an empty NSButton subclass with Objective-C under the name BorderedButton.
 */
using AppKit;
using Foundation;

namespace VisionExchangeApp.Controls
{
	[Register("BorderedButton")]
	public class BorderedButton : NSButton
	{
	}
}
