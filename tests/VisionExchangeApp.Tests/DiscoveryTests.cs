using VisionExchangeApp.Models.Services.Discover;
using VisionExchangeDevice;
using Xunit;

namespace VisionExchangeApp.Tests;

public class DiscoveryTests
{
    [Fact]
    public async Task DiscoverServiceFindsTheDeviceWithItsNameAndAddress()
    {
        // No other test uses this loopback address, so Assert.Single cannot match another test's
        // device.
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

}
