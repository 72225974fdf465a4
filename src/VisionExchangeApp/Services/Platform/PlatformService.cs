/*
 * Reads the app's display name and build version from the main bundle's Info.plist keys, reports a
 * fixed macOS platform name, and opens URLs through the shared NSWorkspace.
 */
using AppKit;
using Foundation;
using VisionExchangeApp.Models.Services.Platform;

namespace VisionExchangeApp.Services.Platform
{
    public class PlatformService : IPlatformService
    {
        public string AppName => NSBundle.MainBundle.InfoDictionary["CFBundleDisplayName"].ToString();
        public string AppVersion => NSBundle.MainBundle.InfoDictionary["CFBundleVersion"].ToString();
        public string PlatformName => "macOS";

        public void OpenStore(string url)
        {
        }

		public void OpenUrl(string url)
		{
            var workspace = NSWorkspace.SharedWorkspace;
            workspace.OpenUrl(new NSUrl(url));
		}
    }
}
