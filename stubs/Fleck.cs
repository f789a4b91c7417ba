// Stand-in for the Fleck WebSocket server library (not served here): only the members that
// VisualBackground calls, with the WebSocket work handed to websocket-sharp (WebSocketSharp-netstandard).
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<Exception> OnError { get; set; }
        Action<string> OnMessage { get; set; }
        void Send(string message);
        void Send(byte[] message);
    }

    public class WebSocketServer
    {
        readonly Uri location;

        // supportDualStack is taken and left unused: the server listens on the address that location names
        public WebSocketServer(string location, bool supportDualStack)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            var server = new WebSocketSharp.Server.WebSocketServer(System.Net.IPAddress.Parse(location.Host), location.Port);
            server.AddWebSocketService<Connection>("/", config);
            server.Start();
        }

        class Connection : WebSocketBehavior, IWebSocketConnection
        {
            Action open = () => { }, close = () => { };
            Action<Exception> error = ex => { };
            Action<string> message = text => { };
            Action IWebSocketConnection.OnOpen { get => open; set => open = value; }
            Action IWebSocketConnection.OnClose { get => close; set => close = value; }
            Action<Exception> IWebSocketConnection.OnError { get => error; set => error = value; }
            Action<string> IWebSocketConnection.OnMessage { get => message; set => message = value; }

            // data sent while the connection closes, or after, is ignored, as Fleck does; websocket-sharp throws
            void IWebSocketConnection.Send(string data) { try { Send(data); } catch (InvalidOperationException) { } }
            void IWebSocketConnection.Send(byte[] data) { try { Send(data); } catch (InvalidOperationException) { } }

            protected override void OnOpen() => open();
            protected override void OnClose(CloseEventArgs e) => close();
            // as in Fleck, which reports a failed send from the socket's own callback, the handler runs off the sender's thread
            protected override void OnError(ErrorEventArgs e) => System.Threading.Tasks.Task.Run(() => error(e.Exception ?? new Exception(e.Message)));
            protected override void OnMessage(MessageEventArgs e) { if (e.IsText) message(e.Data); }
        }
    }
}
