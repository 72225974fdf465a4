/*
 * Queries mDNS for the _vpmirror._tcp service and rebuilds DeviceList with one entry per result,
 * holding its IP address and display name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zeroconf;

namespace VisionExchangeApp.Models.Services.Discover
{
	public class DiscoverService : IDiscoverService
	{
		public List<DiscoveredDevice> DeviceList { get; private set; } = new List<DiscoveredDevice>();

		public async Task StartDiscoverTaskAsync()
		{
			var results = await ZeroconfResolver.ResolveAsync("_vpmirror._tcp.local.");
			// The list is cleared only after resolution returns, so earlier results stay visible
			// while the query runs.
			DeviceList.Clear();
			foreach (var result in results)
			{
				DeviceList.Add(new DiscoveredDevice()
				{
					IPAddress = result.IPAddress,
					DeviceName = result.DisplayName
				});
			}
		}
	}
}
