/*
 * Starts PictureSend on a free port and checks its WebSocket protocol from client sockets. Each
 * test sends an Open message (Code 1000) and expects each frame as a text header followed by a
 * binary payload. The tests cover frame sizes per format, the YUY2-to-RGBA colour maths, error
 * recovery and stopping on Close (Code 1100). They also check that streaming survives clients
 * dropping abruptly, and that capture stops when the last client leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace VisualBackground.Tests
{
    public class PictureSendTests
    {
        /// <summary>
        /// Small frames keep payloads short: YUY2 is 64·48·2 = 6,144 bytes, RGBA 12,288, and the
        /// 3/2 format 4,608.
        /// </summary>
        const int W = 64, H = 48;

        static int StartServer()
        {
            int port = Client.FreePort();
            new PictureSend().Start(port.ToString());
            return port;
        }

        /// <summary>
        /// more is spliced in after Height, so it must start with a comma or be empty.
        /// </summary>
        static string Open(string more = "") =>
            "{\"Code\":1000,\"Body\":{\"CameraUrl\":\"0\",\"Width\":" + W + ",\"Height\":" + H + more + ",\"ThreadSize\":2}}";

        /// <summary>Reads one header and the bytes after it.</summary>
        static byte[] Frame(Client client, out string header)
        {
            // IsType fails if Next timed out (null) or if the header and payload arrive out of
            // order.
            header = Assert.IsType<string>(client.Next());
            return Assert.IsType<byte[]>(client.Next());
        }

        [Fact]
        public void OpenYuy2SendsEveryClientYuvThenItsRgbaConversion()
        {
            int port = StartServer();
            using (var first = new Client(port))
            using (var second = new Client(port))
            {
                // Only the first client opens, yet both must receive frames, so frames go to every
                // connected client.
                first.Send(Open(",\"Format\":2"));
                foreach (var client in new[] { first, second })
                {
                    var yuy2 = Frame(client, out string yuvHeader);
                    Assert.Equal("{\"Code\":2,\"Body\":null}", yuvHeader);
                    Assert.Equal(W * H * 2, yuy2.Length);
                    var rgba = Frame(client, out string rgbHeader);
                    Assert.Equal("{\"Code\":1,\"Body\":null}", rgbHeader);
                    Assert.Equal(W * H * 4, rgba.Length);
                    // (62, 47) is the last pair of the last row, so indexing at the end of the
                    // buffer is checked too.
                    foreach (var (x, y) in new[] { (5, 7), (W - 2, H - 1) })
                    {
                        // YUY2 packs two pixels in four bytes (Y0 U Y1 V), and x / 2 * 2 rounds
                        // down to the even pixel of the pair. For (5, 7): pair = (7·64 + 4)·2 =
                        // 904, Y is at 906, U at 905 and V at 907.
                        int pair = (y * W + x / 2 * 2) * 2;
                        // BT.601 studio-range coefficients: luma is scaled from 16–235, and chroma
                        // is centred on 128.
                        double luma = 1.164 * (yuy2[(y * W + x) * 2] - 16), u = yuy2[pair + 1] - 128, v = yuy2[pair + 3] - 128;
                        double[] expected = { luma + 1.596 * v, luma - 0.391 * u - 0.813 * v, luma + 2.018 * u };
                        for (int c = 0; c < 3; c++)
                        {
                            double clamped = Math.Min(255, Math.Max(0, expected[c]));
                            // Channels 0–2 are R, G, B and alpha is not checked; ±3 allows for
                            // rounding in the converter.
                            Assert.InRange(rgba[(y * W + x) * 4 + c], clamped - 3, clamped + 3);
                        }
                    }
                }
            }
        }

        [Theory]
        [InlineData(",\"Format\":1", W * H * 3 / 2, 2)]
        [InlineData("", W * H * 2, 1)]
        public void OpenSendsFramesInTheFormatAsked(string format, int yuvSize, int rgbaCode)
        {
            using (var client = new Client(StartServer()))
            {
                client.Send(Open(format));
                // With Format 1 the payload is 64·48·3/2 = 4,608 bytes; without Format it is
                // 6,144.
                Assert.Equal(yuvSize, Frame(client, out string header).Length);
                Assert.Equal("{\"Code\":2,\"Body\":null}", header);
                Frame(client, out header);
                Assert.Equal("{\"Code\":" + rgbaCode + ",\"Body\":null}", header);
            }
        }

        [Fact]
        public void OpenWithBackgroundImageStreams()
        {
            // GetTempFileName creates an empty file; the test only checks that an Open naming an
            // existing path still streams.
            string image = Path.GetTempFileName();
            using (var client = new Client(StartServer()))
            {
                // Backslashes are doubled so a Windows path stays valid inside the JSON string.
                client.Send(Open(",\"BackImg\":\"" + image.Replace("\\", "\\\\") + "\""));
                Assert.Equal(W * H * 2, Frame(client, out _).Length);
            }
            File.Delete(image);
        }

        [Fact]
        public void FailingOpenAnswersOpenErrorAndAGoodOpenThenStreams()
        {
            using (var client = new Client(StartServer()))
            {
                // A missing picture must produce an OPEN_ERROR reply with this body; the Open that
                // follows must still start streaming.
                client.Send(Open(",\"BackImg\":\"/no/such/picture.png\""));
                var answer = Newtonsoft.Json.JsonConvert.DeserializeObject<VideoInfoMsg<string>>(Assert.IsType<string>(client.Next()));
                Assert.Equal(MsgType.OPEN_ERROR, answer.Code);
                Assert.Equal("设置背景出错", answer.Body);
                client.Send(Open());
                Assert.Equal(W * H * 2, Frame(client, out _).Length);
            }
        }

        [Fact]
        public void CloseStopsTheFrames()
        {
            using (var client = new Client(StartServer()))
            {
                client.Send(Open());
                Frame(client, out _);
                client.Send("{\"Code\":1100}");
                // Drains up to 8 frames already sent before Close was handled, each within 300 ms,
                // then requires 500 ms of silence.
                for (int inFlight = 0; inFlight < 8 && client.Next(300) != null; inFlight++) { }
                Assert.Null(client.Next(500));
            }
        }

        [Fact]
        public void ClientsDroppingTheirConnectionMidStreamLeaveTheFramesFlowing()
        {
            int port = StartServer();
            using (var client = new Client(port))
            {
                client.Send(Open());
                Frame(client, out _);
                // A raw handshake over TcpClient lets the test drop connections without a
                // WebSocket close frame.
                var handshake = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1:" + port + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    "Sec-WebSocket-Key: AAAAAAAAAAAAAAAAAAAAAA==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                for (int round = 0; round < 20; round++)
                {
                    var dropping = new List<TcpClient>();
                    for (int join = 0; join < 8; join++)
                    {
                        // Linger on with a zero timeout makes Close reset the connection instead
                        // of closing it gracefully; 20 rounds of 8 give 160 abrupt drops.
                        var tcp = new TcpClient("127.0.0.1", port) { LingerState = new LingerOption(true, 0) };
                        tcp.GetStream().Write(handshake, 0, handshake.Length);
                        // Reading the handshake reply ensures the upgrade completed, so the server
                        // counts the connection as a client before it is dropped.
                        tcp.GetStream().Read(new byte[1024], 0, 1024);
                        dropping.Add(tcp);
                    }
                    // Gives the server time to start sending frames to the doomed connections.
                    Thread.Sleep(30);
                    dropping.ForEach(tcp => tcp.Close());
                }
                // The late client sends no Open, so a frame arriving shows capture kept running
                // through the drops.
                using (var late = new Client(port))
                    Assert.Equal(W * H * 2, Frame(late, out _).Length);
            }
        }

        [Fact]
        public void LastClientLeavingStopsCaptureAndANewOpenStreamsAgain()
        {
            int port = StartServer();
            using (var client = new Client(port))
            {
                client.Send(Open());
                Frame(client, out _);
            }
            using (var client = new Client(port))
            {
                // Silence for 500 ms shows capture stopped when the previous client left.
                Assert.Null(client.Next(500));
                client.Send(Open());
                Assert.Equal(W * H * 2, Frame(client, out _).Length);
            }
        }
    }
}
