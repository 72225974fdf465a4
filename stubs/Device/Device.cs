// Stands in for the Vision Exchange device: its API websocket, snapshot files over HTTP, sessions and console actions.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VisionExchangeDevice
{
    public class DeviceOptions
    {
        public string Address { get; set; } = "127.0.0.1";
        public string Name { get; set; } = "VE-Device";
        public string Passcode { get; set; } = "1234";
        public string UserToken { get; set; }
        public string[] Permissions { get; set; } = { "WebBrowsing", "ScreenShareStart" };
        public string[] TokenPermissions { get; set; } = { "WebBrowsing", "ScreenShareStart" };
        public int Panels { get; set; } = 2;
        public string SystemType { get; set; } = "VE2";
        public string SoftwareVersion { get; set; } = "1.0.0";
        public int ProtocolVersion { get; set; } = 1;
        public string Snapshots { get; set; }
    }

    public class Device
    {
        public const int Port = 8080;
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private static readonly string[] ImageTypes = { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };

        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();
        private WebSocket _session;
        private IDisposable _mdns;

        private Device(DeviceOptions options) => Options = options;

        public DeviceOptions Options { get; }
        public string AccessToken { get; private set; }
        public ConcurrentQueue<string> Lines { get; } = new();
        internal WebApplication App { get; private set; }

        public static async Task<Device> StartAsync(DeviceOptions options)
        {
            var device = new Device(options);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Parse(options.Address), Port));
            var app = device.App = builder.Build();
            app.UseWebSockets();
            app.Map("/api", ctx => device.ApiAsync(ctx));
            app.Map("/mirror", ctx => Mirroring.HandleAsync(ctx, device));
            app.MapGet("/snapshots/{id}", (string id, string token) => device.Snapshot(id, token));
            await app.StartAsync();
            device._mdns = Mdns.Advertise(device);
            return device;
        }

        public async Task StopAsync()
        {
            _mdns?.Dispose();
            Abort();
            await App.StopAsync();
            await App.DisposeAsync();
        }

        public void Print(string line)
        {
            Console.WriteLine(line);
            Lines.Enqueue(line);
        }

        public void Track(WebSocket ws) => _sockets[ws] = new SemaphoreSlim(1);

        public void Untrack(WebSocket ws) => _sockets.TryRemove(ws, out _);

        public Task SendAsync(WebSocket ws, object message) =>
            GatedAsync(ws, () => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, default));

        private Task CloseSocketAsync(WebSocket ws) =>
            GatedAsync(ws, () => ws.State == WebSocketState.Open ? ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default) : Task.CompletedTask);

        private async Task GatedAsync(WebSocket ws, Func<Task> action)
        {
            if (!_sockets.TryGetValue(ws, out var gate)) return;
            await gate.WaitAsync();
            try
            {
                await action();
            }
            finally
            {
                gate.Release();
            }
        }

        public static async Task<string> ReceiveAsync(WebSocket ws)
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                    return null;
                }
                text.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return Encoding.UTF8.GetString(text.ToArray());
            }
        }

        public async Task CloseAsync()
        {
            var session = _session;
            EndSession(session);
            if (session != null) await SendAsync(session, new { @event = "sessionClosed" });
            foreach (var ws in _sockets.Keys) await CloseSocketAsync(ws);
            Print("session closed");
        }

        public void Drop()
        {
            Abort();
            Print("connections dropped");
        }

        private void Abort()
        {
            EndSession(_session);
            foreach (var ws in _sockets.Keys) ws.Abort();
        }

        private void EndSession(WebSocket ws)
        {
            if (ws != null && Interlocked.CompareExchange(ref _session, null, ws) == ws) AccessToken = null;
        }

        private async Task ApiAsync(HttpContext ctx)
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            Track(ws);
            try
            {
                string text;
                while ((text = await ReceiveAsync(ws)) != null)
                {
                    var request = JsonNode.Parse(text);
                    var id = (int)request["id"];
                    var method = (string)request["method"];
                    object result;
                    try
                    {
                        result = Handle(ws, method, request["params"]);
                    }
                    catch (Exception e)
                    {
                        await SendAsync(ws, new { id, error = e.Message });
                        continue;
                    }
                    await SendAsync(ws, new { id, result });
                    if (method == "signOut") await CloseSocketAsync(ws);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                Untrack(ws);
                EndSession(ws);
            }
        }

        private object Handle(WebSocket ws, string method, JsonNode p)
        {
            if (method == "signIn") return SignIn(ws, p);
            if (_session != ws) throw new Exception("NotSignedIn");
            switch (method)
            {
                case "getPanelList":
                    return Enumerable.Range(1, Options.Panels).Select(i => new { id = i.ToString() }).ToArray();
                case "showContentOnPanel":
                    var panel = (string)p["panelId"];
                    if (!int.TryParse(panel, out var n) || n < 1 || n > Options.Panels) throw new Exception("InvalidPanel");
                    Print($"panel {panel}: session {p["sessionId"]} of service {p["serviceId"]} shown {((bool)p["fullScreen"] ? "full screen" : "in the content area")}");
                    _ = Mirroring.RequestKeyFrameAsync(this);
                    return true;
                case "getSnapshotList":
                    var files = SnapshotFiles();
                    Print($"snapshot list: {files.Length} file(s)");
                    return files.Select(f => new { id = f, name = f }).ToArray();
                case "signOut":
                    EndSession(ws);
                    Print("signed out");
                    return true;
            }
            throw new Exception("UnknownMethod");
        }

        private object SignIn(WebSocket ws, JsonNode p)
        {
            var name = (string)p["deviceName"];
            var token = (string)p["userToken"];
            string error = null;
            string[] permissions = Options.Permissions;
            if ((int)p["protocolVersion"] != Options.ProtocolVersion) error = "ProtocolVersionMismatch";
            else if ((string)p["passcode"] != Options.Passcode) error = "InvalidPasscode";
            else if (token != null && token != Options.UserToken) error = "InvalidUserToken";
            else if (token != null) permissions = Options.TokenPermissions;
            Print($"sign-in from {name}{(token != null ? " with user token" : "")}: {error ?? "accepted, " + string.Join(",", permissions)}");
            if (error != null) throw new Exception(error);
            AccessToken = Guid.NewGuid().ToString("N");
            _session = ws;
            return new
            {
                accessToken = AccessToken,
                systemInfo = new { deviceName = Options.Name, softwareVersion = Options.SoftwareVersion, systemType = Options.SystemType },
                permissions
            };
        }

        private string[] SnapshotFiles() => Options.Snapshots == null ? Array.Empty<string>() :
            Directory.GetFiles(Options.Snapshots).Where(f => ImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

        private IResult Snapshot(string id, string token)
        {
            if (token == null || token != AccessToken)
            {
                Print($"download {id}: refused (token)");
                return Results.StatusCode(403);
            }
            try
            {
                var bytes = File.ReadAllBytes(Path.Combine(Options.Snapshots ?? "", Path.GetFileName(id)));
                Print($"download {id}: {bytes.Length} bytes");
                return Results.File(bytes, "application/octet-stream");
            }
            catch (Exception e)
            {
                Print($"download {id}: failed ({e.GetType().Name})");
                return Results.StatusCode(e is FileNotFoundException or DirectoryNotFoundException ? 404 : 500);
            }
        }
    }
}
