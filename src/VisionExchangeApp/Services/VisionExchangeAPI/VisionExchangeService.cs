using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VisionExchangeApp.Infrastructures.FileSystem;
using VisionExchangeApp.Infrastructures.Websocket;
using VisionExchangeApp.Services.Configuration;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;
using VisionExchangeApp.ViewControllers;

namespace VisionExchangeApp.Services.VisionExchangeAPI
{
    public class VisionExchangeService : IVisionExchangeService
    {
        public const int Port = 8080;
        public const int ProtocolVersion = 1;

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive reading, so the anonymous request
        /// objects below go out as passcode, userToken and so on, and enums travel as their names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        /// <summary>
        /// One client is shared by every download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Called once per sign-in, so each session gets a fresh socket.
        /// </summary>
        private readonly Func<IWebsocketClient> _createClient;
        private readonly IConfigurationService _configuration;
        private IFolder _downloadFolder;
        private Connection _connection;
        /// <summary>
        /// Shared by all connections, so ids keep rising across sessions, and the first request
        /// ever sends id 1.
        /// </summary>
        private int _lastId;

        public VisionExchangeService(Func<IWebsocketClient> createClient, IConfigurationService configuration, IFileSystem fileSystem)
        {
            _createClient = createClient;
            _configuration = configuration;
            _downloadFolder = fileSystem.GetDownloadFolder();
        }

        #region IVisionExchangeService

        public event EventHandler<ConnectionClosedEventArgs> Closed;

        public string AccessToken { get; private set; }

        public string IPAddress { get; private set; }

        public SystemInfo SystemInfo { get; private set; }

        /// <summary>
        /// Any current session is closed first. A failure to open the socket maps to
        /// InvalidIPAddress. Device errors close the new socket and map to a state or an exception,
        /// and other exceptions reach the caller.
        /// </summary>
        public async Task<SignInErrorState> SignInTaskAsync(string ipAddress, string passcode, string userToken)
        {
            await Close();
            Connection connection;
            try
            {
                connection = await OpenAsync(ipAddress);
            }
            catch (Exception)
            {
                return SignInErrorState.InvalidIPAddress;
            }
            try
            {
                // An empty user token is sent as JSON null, since the Web defaults do not omit
                // nulls.
                var result = (await RequestAsync(connection, "signIn", new
                {
                    passcode,
                    userToken = string.IsNullOrEmpty(userToken) ? null : userToken,
                    deviceName = _configuration.Get<string>("DeviceName"),
                    protocolVersion = ProtocolVersion
                })).Deserialize<SignInResult>(JsonOptions);
                // Permissions persist in configuration under UserPermission as a list of names.
                _configuration.Set("UserPermission", result.Permissions);
                IPAddress = ipAddress;
                SystemInfo = result.SystemInfo;
                AccessToken = result.AccessToken;
                return SignInErrorState.NoError;
            }
            catch (DeviceErrorException e)
            {
                // AccessToken is still null here, so ending this session raises no Closed event.
                await CloseConnectionAsync(connection);
                switch (e.Message)
                {
                    case "InvalidPasscode":
                        return SignInErrorState.InvalidPasscode;
                    case "InvalidUserToken":
                        return SignInErrorState.InvalidUserToken;
                    case "ProtocolVersionMismatch":
                        throw new ProtocolVersionMismatchException();
                }
                // Device errors other than the three above are rethrown unchanged.
                throw;
            }
        }

        public void InitializeDownloadFolder(string path)
        {
            _downloadFolder = new Folder(path);
        }

        public async Task<List<Panel>> GetPanelList()
        {
            // Throws InvalidOperationException when no session is open, as do the other calls made
            // on _connection.
            return (await RequestAsync(_connection, "getPanelList", null)).Deserialize<List<Panel>>(JsonOptions);
        }

        public Task ShowContentOnPanel(string serviceId, string sessionId, string panelId, bool fullScreen)
        {
            return RequestAsync(_connection, "showContentOnPanel", new { serviceId, sessionId, panelId, fullScreen });
        }

        public async Task<List<Snapshot>> GetSnapshotList()
        {
            return (await RequestAsync(_connection, "getSnapshotList", null)).Deserialize<List<Snapshot>>(JsonOptions);
        }

        public string GetSnapshotImageURL(string id)
        {
            // Only the id is escaped; for example, id a b gives /snapshots/a%20b?token= followed
            // by the token.
            return $"http://{IPAddress}:{Port}/snapshots/{Uri.EscapeDataString(id)}?token={AccessToken}";
        }

        /// <summary>
        /// Every snapshot is marked Waiting first, then each one is fetched in turn. A failure
        /// marks only that snapshot Failed and the loop goes on, so three snapshots with the second
        /// failing end as Finished, Failed, Finished.
        /// </summary>
        public async Task DownloadSnapshotList(List<Snapshot> snapshots)
        {
            foreach (var snapshot in snapshots)
            {
                snapshot.State.Value = SnapshotDownloadState.Waiting;
            }
            foreach (var snapshot in snapshots)
            {
                snapshot.State.Value = SnapshotDownloadState.Downloading;
                try
                {
                    using var stream = await Http.GetStreamAsync(GetSnapshotImageURL(snapshot.Id));
                    // The snapshot's Name becomes the saved file name.
                    _downloadFolder.Save(stream, snapshot.Name);
                    snapshot.State.Value = SnapshotDownloadState.Finished;
                }
                catch (Exception)
                {
                    snapshot.State.Value = SnapshotDownloadState.Failed;
                }
            }
        }

        public async Task Close()
        {
            var connection = _connection;
            if (connection == null)
            {
                return;
            }
            // Set before signing out, so the socket's Closed handler does not report a Lost
            // connection.
            connection.Closing = true;
            // signOut is sent only while signed in. Its failure is ignored, so the socket is still
            // closed.
            if (AccessToken != null)
            {
                try
                {
                    await RequestAsync(connection, "signOut", null);
                }
                catch (Exception)
                {
                }
            }
            await CloseConnectionAsync(connection);
        }

        #endregion

        /// <summary>
        /// Called by InternetConnectionChecker. Raises Lost only if this connection was the current
        /// signed-in one. The socket close is started but not awaited, and Closing keeps the later
        /// Closed handler from reporting again.
        /// </summary>
        public void NetworkLost()
        {
            var connection = _connection;
            if (connection != null)
            {
                connection.Closing = true;
                if (EndSession(connection))
                {
                    Closed?.Invoke(this, new ConnectionClosedEventArgs { Message = ConnectionClosedMessageType.Lost });
                }
                _ = connection.Client.CloseTaskAsync();
            }
        }

        private async Task<Connection> OpenAsync(string ipAddress)
        {
            var connection = new Connection { Client = _createClient() };
            // The handlers capture this Connection, so a late event from an old socket acts on its
            // own state and not on a newer session.
            connection.Client.MessageReceived += (s, e) => OnMessageReceived(connection, e.Message);
            connection.Client.Closed += (s, e) => OnConnectionClosed(connection);
            await connection.Client.OpenTaskAsync($"ws://{ipAddress}:{Port}/api");
            // Published only after the socket opens, so a failed open leaves no current
            // connection.
            _connection = connection;
            return connection;
        }

        /// <summary>
        /// There is no timeout here: only a reply or the socket closing completes the wait.
        /// </summary>
        private async Task<JsonElement> RequestAsync(Connection connection, string method, object parameters)
        {
            if (connection == null)
            {
                throw new InvalidOperationException("Not signed in.");
            }
            var id = Interlocked.Increment(ref _lastId);
            var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending, so even an immediate reply finds its entry.
            connection.Requests[id] = answer;
            try
            {
                await connection.Client.SendTaskAsync(JsonSerializer.Serialize(new { id, method, @params = parameters }, JsonOptions));
                return await answer.Task;
            }
            finally
            {
                // The entry is removed whether the request succeeds, fails or throws.
                connection.Requests.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Messages with an id are replies. A message without one is handled only if it is the
        /// sessionClosed event. Replies to ids that are no longer pending are dropped.
        /// </summary>
        private void OnMessageReceived(Connection connection, string message)
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.TryGetProperty("id", out var id))
            {
                if (connection.Requests.TryGetValue(id.GetInt32(), out var answer))
                {
                    if (root.TryGetProperty("error", out var error))
                    {
                        // The device's error text becomes the exception message that
                        // SignInTaskAsync switches on.
                        answer.TrySetException(new DeviceErrorException(error.GetString()));
                    }
                    else
                    {
                        // Cloned because the document, and every element read from it, is disposed
                        // when this method returns.
                        answer.TrySetResult(root.GetProperty("result").Clone());
                    }
                }
            }
            else if (root.TryGetProperty("event", out var name) && name.GetString() == "sessionClosed")
            {
                // The device ended the session, and Closing stops the following socket close from
                // also reporting Lost. The socket itself is not closed here.
                connection.Closing = true;
                if (EndSession(connection))
                {
                    Closed?.Invoke(this, new ConnectionClosedEventArgs { Message = ConnectionClosedMessageType.Closed });
                }
            }
        }

        private void OnConnectionClosed(Connection connection)
        {
            // Pending requests on this socket fail with IOException instead of waiting forever.
            foreach (var answer in connection.Requests.Values)
            {
                answer.TrySetException(new IOException("Connection closed."));
            }
            // Lost is reported only for the current signed-in session, and only when nothing had
            // marked it as closing.
            if (EndSession(connection) && !connection.Closing)
            {
                Closed?.Invoke(this, new ConnectionClosedEventArgs { Message = ConnectionClosedMessageType.Lost });
            }
        }

        private async Task CloseConnectionAsync(Connection connection)
        {
            // Closing is set before the socket closes, so OnConnectionClosed stays silent.
            connection.Closing = true;
            EndSession(connection);
            await connection.Client.CloseTaskAsync();
        }

        /// <summary>
        /// Compare-and-swap: only the connection that is still current is detached. An old socket
        /// closing late therefore gets false and leaves a newer session untouched. Returns true
        /// only if a sign-in had succeeded on this connection.
        /// </summary>
        private bool EndSession(Connection connection)
        {
            if (Interlocked.CompareExchange(ref _connection, null, connection) != connection)
            {
                return false;
            }
            var signedIn = AccessToken != null;
            AccessToken = null;
            IPAddress = null;
            SystemInfo = null;
            return signedIn;
        }

        private class Connection
        {
            public IWebsocketClient Client { get; set; }
            /// <summary>
            /// True once the end of this connection is expected or has already been reported.
            /// </summary>
            public bool Closing { get; set; }
            public ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> Requests { get; } = new ConcurrentDictionary<int, TaskCompletionSource<JsonElement>>();
        }

        private class SignInResult
        {
            public string AccessToken { get; set; }
            public SystemInfo SystemInfo { get; set; }
            /// <summary>
            /// Read from the signIn result's accessToken, systemInfo and permissions fields.
            /// </summary>
            public List<UserPermission> Permissions { get; set; }
        }

        private class DeviceErrorException : Exception
        {
            public DeviceErrorException(string error) : base(error)
            {
            }
        }
    }
}
