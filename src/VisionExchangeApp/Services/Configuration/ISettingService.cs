/*
 * Declares a service that loads Settings from a path and saves them back. It also declares the
 * Settings shape and a generic key-value configuration contract.
 */
namespace VisionExchangeApp.Services.Configuration
{
    public interface ISettingService
    {
        Settings Settings { get; }
        void Initialize(string userName, string path);
        void Save();
    }

    public class Settings
    {
        public bool DisclaimerAccepted { get; set; }
        public bool EndUserLicenseAgreementAccepted { get; set; }
        public string LastVersionUsed { get; set; } = "";
        public bool SupportsHWAcceleration { get; set; }
        public bool MirroringEnabled { get; set; }
        public bool AuthenticationTokenEnabled { get; set; }
        public string UserAuthenticationToken { get; set; } = "";
        /// <summary>
        /// These defaults apply when a file lacks a property: hardware acceleration starts on, both
        /// strings are empty and the other flags are off.
        /// </summary>
        public bool HardwareAccelerationEnabled { get; set; } = true;
    }

    public interface IConfigurationService
    {
        T Get<T>(string key);
        void Set<T>(string key, T value);
    }
}
