// Stands in for the device's mirroring websocket and its RTP receiver, which counts packets, frames and key frames per session.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace VisionExchangeDevice
{
    public static class Mirroring
    {
        private const int BitRate = 4000000, FrameRate = 30;
        private static readonly ConcurrentDictionary<WebSocket, Device> Sessions = new();
        private static int _lastSession;

        public static async Task HandleAsync(HttpContext ctx, Device device)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            device.Track(ws);
            Receiver rtp = null;
            try
            {
                string text;
                while ((text = await Device.ReceiveAsync(ws)) != null)
                {
                    var request = JsonNode.Parse(text);
                    var id = (int)request["id"];
                    var p = request["params"];
                    var method = (string)request["method"];
                    if (method == "start" && rtp == null && device.AccessToken != null && (string)p["accessToken"] == device.AccessToken)
                    {
                        rtp = new Receiver(device, Interlocked.Increment(ref _lastSession).ToString());
                        Sessions[ws] = device;
                        device.Print($"mirroring session {rtp.Session} from {p["deviceName"]} ({p["deviceType"]}): RTP on port {rtp.Port}");
                        await device.SendAsync(ws, new { id, result = new { serviceId = "mirroring", sessionId = rtp.Session, rtpPort = rtp.Port, bitRate = BitRate, frameRate = FrameRate } });
                    }
                    else if (method == "stop" && rtp != null)
                    {
                        Stop(ws, ref rtp);
                        await device.SendAsync(ws, new { id, result = true });
                    }
                    else
                    {
                        device.Print($"mirroring {method}: refused");
                        await device.SendAsync(ws, new { id, error = method == "start" ? "InvalidAccessToken" : "InvalidRequest" });
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                device.Untrack(ws);
                Stop(ws, ref rtp);
            }
        }

        public static async Task RequestKeyFrameAsync(Device device)
        {
            foreach (var ws in Sessions.Where(s => s.Value == device).Select(s => s.Key))
                await device.SendAsync(ws, new { @event = "requestKeyFrame" });
        }

        private static void Stop(WebSocket ws, ref Receiver rtp)
        {
            Sessions.TryRemove(ws, out _);
            rtp?.Dispose();
            rtp = null;
        }

        private sealed class Receiver : IDisposable
        {
            private readonly Device _device;
            private readonly UdpClient _udp;
            private readonly Timer _timer;
            private long _packets, _frames, _keyFrames, _reported;
            private bool _key;

            public Receiver(Device device, string session)
            {
                _device = device;
                Session = session;
                _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(device.Options.Address), 0));
                Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
                _timer = new Timer(_ => Report(false), null, 1000, 1000);
                _ = ReceiveAsync();
            }

            public string Session { get; }
            public int Port { get; }

            private async Task ReceiveAsync()
            {
                try
                {
                    while (true) Count((await _udp.ReceiveAsync()).Buffer);
                }
                catch (Exception e) when (e is ObjectDisposedException or SocketException)
                {
                }
            }

            private void Count(byte[] b)
            {
                var o = 12 + 4 * (b[0] & 15);
                if (b.Length <= o || b[0] >> 6 != 2 || (b[1] & 0x7F) != 96) return;
                var type = b[o] & 0x1F;
                if (type == 28 && b.Length > o + 1) type = b[o + 1] & 0x1F;
                lock (this)
                {
                    _packets++;
                    _key |= type == 5;
                    if ((b[1] & 0x80) == 0) return;
                    _frames++;
                    if (_key) _keyFrames++;
                    _key = false;
                }
            }

            private void Report(bool stopped)
            {
                lock (this)
                {
                    if (!stopped && _packets == _reported) return;
                    _reported = _packets;
                    _device.Print($"mirroring session {Session}{(stopped ? " stopped" : "")}: {_packets} RTP packets, {_frames} frames, {_keyFrames} key frames");
                }
            }

            public void Dispose()
            {
                _timer.Dispose();
                _udp.Dispose();
                Report(true);
            }
        }
    }
}
