/*
 * Reports the app's name, version and platform, and opens a store page or a URL.
 */
namespace VisionExchangeApp.Models.Services.Platform
{
    public interface IPlatformService
    {
        string AppName { get; }
        string AppVersion { get; }
        string PlatformName { get; }
        void OpenStore(string url);
        void OpenUrl(string url);
    }
}
