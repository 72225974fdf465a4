/*
 * Polls network availability once a second. On the first failed check it stops polling and tells
 * VisionExchangeService the network is lost. Only the timer currently stored in _timer may report,
 * so a stopped or replaced timer stays silent and each timer reports at most once.
 */
using System.Threading;
using VisionExchangeApp.Services.Network;

namespace VisionExchangeApp.Services.VisionExchangeAPI
{
    public static class InternetConnectionChecker
    {
        private const int Interval = 1000;

        private static Timer _timer;

        public static void StartCheck()
        {
            var network = DIContainer.Resolve<INetworkService>();
            var service = DIContainer.Resolve<IVisionExchangeService>() as VisionExchangeService;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!network.GetIsNetworkAvailable() && Interlocked.CompareExchange(ref _timer, null, timer) == timer)
                {
                    timer.Dispose();
                    service?.NetworkLost();
                }
            });
            Interlocked.Exchange(ref _timer, timer)?.Dispose();
            // The timer is stored before it is started, so its first tick already finds itself in
            // _timer.
            timer.Change(Interval, Interval);
        }

        public static void StopCheck()
        {
            Interlocked.Exchange(ref _timer, null)?.Dispose();
        }
    }
}
