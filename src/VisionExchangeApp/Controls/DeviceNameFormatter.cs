/*
 * Limits text typed into an AppKit field to 32 characters and turns the text into an NSString
 * object value unchanged.
 */
using AppKit;
using Foundation;

namespace VisionExchangeApp.Controls
{
	public class DeviceNameFormatter : NSFormatter
	{
		public const int MaxLength = 32;

		public override bool IsPartialStringValid(string partialString, out string newString, out NSString error)
		{
			newString = null;
			error = null;
			// Returning false rejects the whole edit, so a paste that would pass the limit is
			// refused and not cut.
			return partialString.Length <= MaxLength;
		}

		public override string StringFor(NSObject value) => value?.ToString() ?? "";

		public override bool GetObjectValue(out NSObject obj, string str, out NSString error)
		{
			obj = new NSString(str);
			error = null;
			return true;
		}
	}
}
