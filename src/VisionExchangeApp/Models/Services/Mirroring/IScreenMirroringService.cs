/*
 * Declares the screen-mirroring contract plus its setting, result and state types, spread over
 * three namespaces. A caller starts mirroring with the target's address, device type, access token
 * and device name. It reads the outcome as Succeeded or Failed and follows State through
 * StateChanged.
 */
using System;
using System.Threading.Tasks;
using VisionExchangeApp.Models.ScreenMirroringService;
using VisionExchangeApp.Models.System;

namespace VisionExchangeApp.Models.Services.Mirroring
{
    public interface IScreenMirroringService
    {
        ScreenMirroringServiceState State { get; }
        event EventHandler StateChanged;

        Task<ScreenMirroringResult> StartTaskAsync(MirroringServiceSetting setting);
        Task StopTaskAsync();
        string GetServiceId();
        string GetSessionId();
    }
}

namespace VisionExchangeApp.Models.ScreenMirroringService
{
    public class MirroringServiceSetting
    {
        public string IPAddress { get; set; }
        public string DeviceType { get; set; }
        public string AccessToken { get; set; }
        public string DeviceName { get; set; }
        public bool ForceSwCodec { get; set; }
    }

    public enum ScreenMirroringResult
    {
        Succeeded,
        Failed
    }
}

namespace VisionExchangeApp.Models.System
{
    public enum ScreenMirroringServiceState
    {
        Ready,
        InProgress,
        /// <summary>
        /// ScreenMirroringService enters Error when starting fails or an active session's
        /// connection is lost, and stopping returns it to Ready.
        /// </summary>
        Error
    }
}
