using VisionExchangeApp.Models.Services.Discover;
using VisionExchangeDevice;
using Xunit;

namespace VisionExchangeApp.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task DiscoverServiceFindsTheDeviceWithItsNameAndAddress()
    {
        var device = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.61", Name = "Room 61" });
        try
        {
            var discover = new DiscoverService();
            await discover.StartDiscoverTaskAsync();
            var found = Assert.Single(discover.DeviceList, d => d.IPAddress == "127.0.0.61");
            Assert.Equal("Room 61", found.DeviceName);
        }
        finally
        {
            await device.StopAsync();
        }
    }

    [Fact]
    public async Task AStoppedDeviceLeavesTheListOnTheNextDiscovery()
    {
        var kept = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.62", Name = "Kept" });
        var stopped = await Device.StartAsync(new DeviceOptions { Address = "127.0.0.63", Name = "Stopped" });
        try
        {
            var discover = new DiscoverService();
            await discover.StartDiscoverTaskAsync();
            Assert.Contains(discover.DeviceList, d => d.DeviceName == "Stopped");
            await stopped.StopAsync();
            await discover.StartDiscoverTaskAsync();
            Assert.Contains(discover.DeviceList, d => d.DeviceName == "Kept" && d.IPAddress == "127.0.0.62");
            Assert.DoesNotContain(discover.DeviceList, d => d.DeviceName == "Stopped");
        }
        finally
        {
            await kept.StopAsync();
        }
    }
}
