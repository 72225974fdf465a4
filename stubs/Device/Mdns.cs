// Stands in for the device's mDNS advertisement of _vpmirror._tcp (DNS-SD responder), on Makaretu.Dns.Multicast.
using System.Net;
using System.Net.NetworkInformation;
using Makaretu.Dns;

namespace VisionExchangeDevice
{
    public static class Mdns
    {
        public static IDisposable Advertise(Device device)
        {
            var mdns = new MulticastService(_ => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Down));
            var discovery = new ServiceDiscovery(mdns);
            var profile = new ServiceProfile(new DomainName(new[] { device.Options.Name }), new DomainName("_vpmirror._tcp"), (ushort)Device.Port, new[] { IPAddress.Parse(device.Options.Address) });
            discovery.Advertise(profile);
            mdns.Start();
            return new Advertisement(discovery, profile);
        }

        sealed class Advertisement(ServiceDiscovery discovery, ServiceProfile profile) : IDisposable
        {
            public void Dispose()
            {
                var mdns = discovery.Mdns;
                discovery.Unadvertise(profile);
                discovery.Dispose();
                mdns.Dispose();
            }
        }
    }
}
