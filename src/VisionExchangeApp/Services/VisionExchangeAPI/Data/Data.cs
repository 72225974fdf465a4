/*
 * Defines the data exchanged with the device: system info, panels and snapshots, plus enums for
 * system type, permission and download state. VisionExchangeService reads these with a string-enum
 * converter, so enum member names must match the text the device sends.
 */
using System.Reactive.Concurrency;
using Reactive.Bindings;

namespace VisionExchangeApp.Services.VisionExchangeAPI.Data
{
    public enum SystemType
    {
        VE1,
        VE2
    }

    public enum UserPermission
    {
        WebBrowsing,
        ScreenShareStart
    }

    /// <summary>
    /// DownloadSnapshotList moves each snapshot from Waiting through Downloading to Finished or
    /// Failed.
    /// </summary>
    public enum SnapshotDownloadState
    {
        Waiting,
        Downloading,
        Finished,
        Failed
    }

    public class SystemInfo
    {
        public string DeviceName { get; set; }
        public string SoftwareVersion { get; set; }
        public SystemType SystemType { get; set; }
    }

    public class Panel
    {
        public string Id { get; set; }
    }

    public class Snapshot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        // Raised on the downloading thread, in order: the Download page reads each state as it changes.
        public ReactiveProperty<SnapshotDownloadState> State { get; } = new ReactiveProperty<SnapshotDownloadState>(ImmediateScheduler.Instance);
    }
}
