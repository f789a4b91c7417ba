/*
 * Runs the built program under mono as its own process, with the port as its argument. The test
 * reads its first output line and retries connecting until the server accepts a WebSocket client.
 * Another test checks that getTimeStampQPC counts in milliseconds.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using Xunit;

namespace VisualBackground.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartedProgramServesWebSocketClientsOnThePortGiven()
        {
            int port = Client.FreePort();
            // The assembly path is quoted so paths containing spaces stay one argument.
            var start = new ProcessStartInfo("mono", "\"" + typeof(PictureSend).Assembly.Location + "\" " + port)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var program = Process.Start(start))
            {
                try
                {
                    // ReadLine blocks until the program prints its first line, which must contain
                    // the version.
                    Assert.Contains("1.0.0", program.StandardOutput.ReadLine());
                    Client client = null;
                    // A refused connection surfaces as AggregateException from the constructor's
                    // Wait. Tries 0–19 each sleep 500 ms, about 10 s in all, and the 21st failure
                    // propagates.
                    for (int tries = 0; client == null; tries++)
                        try { client = new Client(port); }
                        catch (AggregateException) when (tries < 20) { Thread.Sleep(500); }
                    using (client)
                        Assert.Equal(WebSocketState.Open, client.State);
                }
                finally
                {
                    // Kill runs even when an assertion fails, so the server process never outlives
                    // the test.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void TimeStampCountsMilliseconds()
        {
            ulong first = PickPicture.getTimeStampQPC();
            Thread.Sleep(200);
            ulong elapsed = PickPicture.getTimeStampQPC() - first;
            // 200 ms of sleep must read as 150–4,999: a count in seconds would give 0, and one in
            // microseconds about 200,000.
            Assert.InRange(elapsed, 150UL, 4999UL);
        }
    }
}
