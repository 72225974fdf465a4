/*
 * Answers whether a network connection is available by delegating to the NetworkInterface check.
 */
namespace VisionExchangeApp.Services.Network
{
    using System.Net.NetworkInformation;

    public class NetworkService : INetworkService
    {
        public bool GetIsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
