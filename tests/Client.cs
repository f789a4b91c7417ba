/*
 * Wraps a ClientWebSocket for the tests, with blocking calls to connect, send text, read one whole
 * message and close. The constructor waits up to 10 s to connect. Next and Read share the pending
 * task, so at most one ReceiveAsync is outstanding.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VisualBackground.Tests
{
    /// <summary>A WebSocket client of the program; a message is a string (text) or a byte[] (binary).</summary>
    sealed class Client : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// A read begun by an earlier Next that timed out; keeping it means a message arriving late
        /// goes to the next call instead of being lost.
        /// </summary>
        Task<object> pending;

        public Client(int port)
        {
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/"), CancellationToken.None).Wait(10000);
        }

        public WebSocketState State => socket.State;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is released before return so the
        /// server can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Send(string text)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>The next message, or null when none comes within the time.</summary>
        public object Next(int milliseconds = 5000)
        {
            pending = pending ?? Read();
            if (!pending.Wait(milliseconds))
                return null;
            var message = pending.Result;
            pending = null;
            return message;
        }

        async Task<object> Read()
        {
            // 1 << 20 is 1,048,576 bytes; a 64×48 RGBA frame of 12,288 bytes fits easily.
            var buffer = new byte[1 << 20];
            int count = 0;
            WebSocketReceiveResult result;
            do
            {
                // Each receive writes after the bytes already collected, so a message split over
                // several frames is joined.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                count += result.Count;
            } while (!result.EndOfMessage);
            var data = new byte[count];
            Array.Copy(buffer, data, count);
            return result.MessageType == WebSocketMessageType.Text ? (object)Encoding.UTF8.GetString(data) : data;
        }

        public void Dispose()
        {
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
        }
    }
}
