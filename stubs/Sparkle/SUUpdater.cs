// Stand-in for the Sparkle update framework's SUUpdater.
using Foundation;

namespace Sparkle
{
	public class SUUpdater : NSObject
	{
		public static SUUpdater SharedUpdater { get; } = new SUUpdater();
		public void CheckForUpdatesInBackground() { }
	}
}
