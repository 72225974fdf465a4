/*
 * Describes an asynchronous text WebSocket client that reports its lifecycle and incoming messages
 * through events, each with its own argument type. MessageReceived carries the received text and
 * Failed carries the exception.
 */
using System;
using System.Threading.Tasks;

namespace VisionExchangeApp.Infrastructures.Websocket
{
    public interface IWebsocketClient
    {
        event EventHandler<WebsocketClientOpenedEventArgs> Opened;
        /// <summary>
        /// ScreenMirroringService treats Closed and Failed alike as a lost connection, while
        /// VisionExchangeService listens only to Closed.
        /// </summary>
        event EventHandler<WebsocketClientClosedEventArgs> Closed;
        event EventHandler<WebsocketClientMessageReceivedEventArgs> MessageReceived;
        event EventHandler<WebsocketClientFailedEventArgs> Failed;

        Task OpenTaskAsync(string uri);
        Task CloseTaskAsync();
        Task SendTaskAsync(string message);
    }

    public class WebsocketClientOpenedEventArgs : EventArgs
    {
    }

    public class WebsocketClientClosedEventArgs : EventArgs
    {
    }

    public class WebsocketClientMessageReceivedEventArgs : EventArgs
    {
        public WebsocketClientMessageReceivedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class WebsocketClientFailedEventArgs : EventArgs
    {
        public WebsocketClientFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
