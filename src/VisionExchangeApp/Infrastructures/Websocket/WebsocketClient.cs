/*
 * Wraps a WebSocket4Net socket in task-based open, close and send calls and forwards its events.
 * Open and close block a pool thread on reset events that the Opened, Closed and Error handlers
 * set, so an error also wakes a waiter. OpenTaskAsync makes up to three attempts, each with a
 * fresh socket after a failure, and reports Failed only when the last one fails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WebSocket4Net;

namespace VisionExchangeApp.Infrastructures.Websocket
{
    using SuperSocket.ClientEngine;

    public class WebsocketClient : IWebsocketClient
    {
        /// <summary>
        /// Set by Opened or Error; the open wait accepts either, then checks the socket state.
        /// </summary>
        private readonly ManualResetEvent _openCompleted = new ManualResetEvent(false);
        private readonly ManualResetEvent _closeCompleted = new ManualResetEvent(false);

        private static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(2);
        private const int OpenAttempts = 3;

        private WebSocket _socket;
        /// <summary>
        /// True while OpenTaskAsync runs, so errors from failing attempts are not raised as Failed.
        /// </summary>
        private bool _opening;

        #region IWebsocketClient
        
        public event EventHandler<WebsocketClientOpenedEventArgs> Opened;

        public event EventHandler<WebsocketClientClosedEventArgs> Closed;

        public event EventHandler<WebsocketClientMessageReceivedEventArgs> MessageReceived;

        public event EventHandler<WebsocketClientFailedEventArgs> Failed;

        public async Task OpenTaskAsync(string uri)
        {
            // WebSocket4Net misses a connect that the OS completes at once and never opens: give up on that socket, open a new one.
            _opening = true;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await OpenOnceTaskAsync(uri);
                    _opening = false;
                    return;
                }
                catch (Exception) when (attempt < OpenAttempts)
                {
                }
                catch (Exception e)
                {
                    _opening = false;
                    Failed?.Invoke(this, new WebsocketClientFailedEventArgs(e));
                    // Rethrows the exception from OpenOnceTaskAsync, which carries the cause in
                    // its message.
                    throw;
                }
            }
        }

        private Task OpenOnceTaskAsync(string uri)
        {
            // A socket survives only a successful open; every failure path calls DropSocket, so
            // the next attempt builds a new one.
            if (_socket == null)
            {
                _socket = new WebSocket(uri);
                _socket.Opened += OnWebsocketOpened;
                _socket.Closed += OnWebsocketClosed;
                _socket.Error += OnWebsocketError;
                _socket.MessageReceived += OnWebsocketMessageReceived;
            }

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    // Reset before Open so a signal left from an earlier attempt or error cannot
                    // end the wait early.
                    _openCompleted.Reset();
                    _socket.Open();
                    if (!_openCompleted.WaitOne(OpenTimeout))
                    {
                        throw new TimeoutException();
                    }
                }
                catch (Exception e)
                {
                    DropSocket();
                    
                    throw new Exception($"Connection open failed. ({e.Message})");
                }
                // Catches the case where Error, not Opened, ended the wait.
                if (_socket.State != WebSocketState.Open)
                {
                    DropSocket();

                    throw new Exception($"Connection open failed.");
                }
            });
        }

        private void DropSocket()
        {
            // Handlers are removed before Dispose so the abandoned socket cannot signal the reset
            // events or raise this client's events later.
            _socket.Opened -= OnWebsocketOpened;
            _socket.Closed -= OnWebsocketClosed;
            _socket.Error -= OnWebsocketError;
            _socket.MessageReceived -= OnWebsocketMessageReceived;
            _socket.Dispose();
            _socket = null;
        }

        public Task CloseTaskAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                if (_socket != null)
                {
                    if (_socket.State == WebSocketState.Open)
                    {
                        _closeCompleted.Reset();
                        _socket.Close();
                        // Waits with no timeout; Closed or Error must fire for this to return.
                        _closeCompleted.WaitOne();
                    }
                    _socket.Dispose();
                    _socket = null;
                }
            });
        }

        public Task SendTaskAsync(string message)
        {
            return Task.Factory.StartNew(() =>
            {
                if (_socket.State != WebSocketState.Open)
                {
                    throw new Exception("Connection is not open.");
                }
                _socket.Send(message);
            });
        }
        
        #endregion

        private void OnWebsocketError(object sender, ErrorEventArgs e)
        {
            // Read before the events are set, since waking the opener can let OpenTaskAsync clear
            // _opening.
            var opening = _opening;
            _openCompleted.Set();
            _closeCompleted.Set();
            
            if (!opening)
                Failed?.Invoke(this, new WebsocketClientFailedEventArgs(e.Exception));
        }

        private void OnWebsocketOpened(object sender, EventArgs e)
        {
            _openCompleted.Set();
            
            Opened?.Invoke(this, new WebsocketClientOpenedEventArgs());
        }

        private void OnWebsocketClosed(object sender, EventArgs e)
        {
            _closeCompleted.Set();
            
            Closed?.Invoke(this, new WebsocketClientClosedEventArgs());
        }

        private void OnWebsocketMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, new WebsocketClientMessageReceivedEventArgs(e.Message));
        }
    }
}
