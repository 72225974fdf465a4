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
			return partialString.Length <= MaxLength;
		}
	}
}
