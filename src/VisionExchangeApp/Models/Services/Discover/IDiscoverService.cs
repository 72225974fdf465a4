/*
 * Starts a device discovery and exposes the devices found, each known by IP address and name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VisionExchangeApp.Models.Services.Discover
{
    public interface IDiscoverService
    {
        List<DiscoveredDevice> DeviceList { get; }
        Task StartDiscoverTaskAsync();
    }

    public class DiscoveredDevice
    {
        public string IPAddress { get; set; }
        public string DeviceName { get; set; }
    }
}
