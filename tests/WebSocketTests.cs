/*
 * Tests the server's WebSocket side through the shared fixture: the handshake answer, frames split
 * across writes or packed into one write, restarting with no page connected, refusing a foreign
 * origin and taking a page back after it closes, and surviving a link it does not open.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace DS_Defender_VPN
{
    [Collection("Server")]
    public class WebSocketTests
    {
        readonly ServerFixture server;

        public WebSocketTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void HandshakeThenConnectionStatus()
        {
            Assert.StartsWith("HTTP/1.1 101 Switching Protocols\r\n", server.HandshakeResponse);
            // The expected value follows from the fixture's fixed key.
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", server.HandshakeResponse);

            server.Send("{\"method\":\"requestConnectionStatus\"}");

            Assert.Equal("{\"method\":\"updateConnectionStatus\",\"args\":{\"status\":0}}", server.Receive("updateConnectionStatus").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void MessageSplitOverReadsAndTwoMessagesInOneReadAreAnswered()
        {
            // 258 bytes of payload make a 266-byte frame; its first 100 bytes go alone, and the
            // rest go in one write with a second frame, so the server must hold a partial frame
            // and split two frames apart.
            var padded = ServerFixture.Frame("{\"method\":\"requestConnectionStatus\",\"args\":{\"padding\":\"" + new string('x', 200) + "\"}}");
            server.Write(padded.Take(100).ToArray());
            Thread.Sleep(200);
            server.Write(padded.Skip(100).Concat(ServerFixture.Frame("{\"method\":\"requestConnectionStatus\"}")).ToArray());

            server.Receive("updateConnectionStatus");
            server.Receive("updateConnectionStatus");
        }

        [Fact]
        public void StopsWithNoPageThenTakesThePageBackButNoForeignOne()
        {
            Server.Stop().Wait();
            Server.Start();
            // After the restart no page is connected, and this stop must still finish within 5 s.
            Assert.True(Server.Stop().Wait(5000));
            Server.Start();

            // A foreign Origin gets no 101 answer.
            Assert.DoesNotContain(" 101 ", server.Open("http://example.com"));
            server.Open("http://localhost:8000");
            // 0x88 is FIN plus close, 0x82 a masked 2-byte payload; 2^1 and 235^2 give 3 and 233,
            // which is 0x03E9.
            server.Write(new byte[] { 0x88, 0x82, 1, 2, 3, 4, 2, 235 }); // the page leaves: close frame, 1001
            Assert.StartsWith("HTTP/1.1 101 ", server.Open("http://localhost:8000"));
            server.Send("{\"method\":\"requestConnectionStatus\"}");
            server.Receive("updateConnectionStatus");
        }

        [Fact]
        public void LinkOtherThanWebOrMailOpensNothing()
        {
            // This only shows that the server keeps answering after the link message.
            server.Send("{\"method\":\"link\",\"args\":{\"link\":\"file:///etc/passwd\"}}");
            server.Send("{\"method\":\"requestConnectionStatus\"}");

            Assert.Equal(0, (int)server.Receive("updateConnectionStatus")["args"]["status"]);
        }
    }
}
