/*
 * Reports whether a network connection is currently available.
 */
namespace VisionExchangeApp.Services.Network
{
    public interface INetworkService
    {
        bool GetIsNetworkAvailable();
    }
}
