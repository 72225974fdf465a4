/*
 * Declares the client contract for a device session: sign in with an address, a passcode and an
 * optional user token, then list panels and snapshots, show content on a panel, download snapshots
 * and close. Closed reports the end of a session that the caller did not close itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VisionExchangeApp.Services.VisionExchangeAPI.Data;
using VisionExchangeApp.ViewControllers;

namespace VisionExchangeApp.Services.VisionExchangeAPI
{
    public interface IVisionExchangeService
    {
        event EventHandler<ConnectionClosedEventArgs> Closed;

        string AccessToken { get; }
        string IPAddress { get; }
        SystemInfo SystemInfo { get; }

        // Throws ProtocolVersionMismatchException when the device speaks another protocol version.
        Task<SignInErrorState> SignInTaskAsync(string ipAddress, string passcode, string userToken);
        void InitializeDownloadFolder(string path);
        Task<List<Panel>> GetPanelList();
        Task ShowContentOnPanel(string serviceId, string sessionId, string panelId, bool fullScreen);
        Task<List<Snapshot>> GetSnapshotList();
        string GetSnapshotImageURL(string id);
        Task DownloadSnapshotList(List<Snapshot> snapshots);
        Task Close();
    }

    public enum ConnectionClosedMessageType
    {
        /// <summary>
        /// Closed means the device ended the session; Lost means the socket dropped or the network
        /// went away.
        /// </summary>
        Closed,
        Lost
    }

    public class ConnectionClosedEventArgs : EventArgs
    {
        public ConnectionClosedMessageType Message { get; set; }
    }

    public class ProtocolVersionMismatchException : Exception
    {
    }
}
