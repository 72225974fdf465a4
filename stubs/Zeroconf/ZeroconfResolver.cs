// Stands in for the Zeroconf package (mDNS / DNS-SD browsing), on Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    public interface IZeroconfHost
    {
        string DisplayName { get; }
        string IPAddress { get; }
    }

    public static class ZeroconfResolver
    {
        record Host(string DisplayName, string IPAddress) : IZeroconfHost;

        /// <summary>
        /// The package's ResolveAsync also takes a scan time, retries and a callback; this one
        /// takes only the protocol and always scans for about two seconds.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol)
        {
            var service = new DomainName(protocol.TrimEnd('.'));
            return Hosts(await ScanAsync(service), service).ToList();
        }

        public static async Task<ILookup<string, string>> BrowseDomainsAsync()
        {
            var records = await ScanAsync(ServiceDiscovery.ServiceName);
            return records.OfType<PTRRecord>().Where(p => p.Name == ServiceDiscovery.ServiceName).Select(p => p.DomainName).Distinct()
                .SelectMany(s => Hosts(records, s).Select(h => (Domain: s + ".", h.IPAddress))).ToLookup(x => x.Domain, x => x.IPAddress);
        }

        static IEnumerable<IZeroconfHost> Hosts(List<ResourceRecord> records, DomainName service) =>
            from instance in records.OfType<PTRRecord>().Where(p => p.Name == service).Select(p => p.DomainName).Distinct()
            let srv = records.OfType<SRVRecord>().FirstOrDefault(s => s.Name == instance)
            let a = srv == null ? null : records.OfType<ARecord>().FirstOrDefault(r => r.Name == srv.Target)
            where a != null
            select new Host(instance.Labels[0], a.Address.ToString());

        static async Task<List<ResourceRecord>> ScanAsync(DomainName name)
        {
            var records = new List<ResourceRecord>();
            using var mdns = new MulticastService(_ => NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Down));
            mdns.AnswerReceived += (s, e) =>
            {
                lock (records)
                    records.AddRange(e.Message.Answers.Concat(e.Message.AdditionalRecords));
                foreach (var p in e.Message.Answers.OfType<PTRRecord>().Where(p => p.Name == name && name == ServiceDiscovery.ServiceName))
                    mdns.SendQuery(p.DomainName, type: DnsType.PTR);
            };
            mdns.Start();
            for (var i = 0; i < 2; i++)
            {
                mdns.SendQuery(name, type: DnsType.PTR);
                await Task.Delay(1000);
            }
            lock (records)
                return records.ToList();
        }
    }
}
