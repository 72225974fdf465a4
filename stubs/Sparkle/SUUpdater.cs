// Stand-in for the Sparkle update framework's SUUpdater: it records when a background update check was asked for.
using System;
using Foundation;

namespace Sparkle
{
	public class SUUpdater : NSObject
	{
		public static SUUpdater SharedUpdater { get; } = new SUUpdater();
		public DateTime? LastUpdateCheckDate { get; private set; }
		public void CheckForUpdatesInBackground() => LastUpdateCheckDate = DateTime.Now;
	}
}
