using Newtonsoft.Json.Linq;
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
            Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", server.HandshakeResponse);

            server.Send("{\"method\":\"requestConnectionStatus\"}");

            Assert.Equal("{\"method\":\"updateConnectionStatus\",\"args\":{\"status\":0}}", server.Receive("updateConnectionStatus").ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void MessageWithSixteenBitLengthIsRead()
        {
            server.Send("{\"method\":\"requestConnectionStatus\",\"args\":{\"padding\":\"" + new string('x', 200) + "\"}}");

            Assert.Equal(0, (int)server.Receive("updateConnectionStatus")["args"]["status"]);
        }

        [Fact]
        public void LinkOtherThanWebOrMailOpensNothing()
        {
            server.Send("{\"method\":\"link\",\"args\":{\"link\":\"file:///etc/passwd\"}}");
            server.Send("{\"method\":\"requestConnectionStatus\"}");

            Assert.Equal(0, (int)server.Receive("updateConnectionStatus")["args"]["status"]);
        }
    }
}
