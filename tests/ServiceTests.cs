/*
 * Sends connect and disconnect over the shared WebSocket and checks the results through sc.exe:
 * the config file written beside the test binary and the WireGuardTunnel$dsd-vpn service. The
 * query output here lists the arguments earlier sc commands gave, so the tests can check how
 * Service.Add registered the service. A status of 2 follows a connect and 0 a disconnect or a
 * removed service.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace DS_Defender_VPN
{
    [Collection("Server")]
    public class ServiceTests
    {
        /// <summary>
        /// These values turn into the Address, DNS, PrivateKey, Endpoint and PublicKey lines of the
        /// config file.
        /// </summary>
        const string Connect = "{\"method\":\"connect\",\"args\":{\"server\":{\"address\":\"vpn.example.com\",\"port\":\"51820\",\"public_key\":\"SERVERKEY=\",\"dns\":\"1.1.1.1\"}," +
            "\"device\":{\"wireguard\":{\"id\":\"7\",\"ip_address\":\"10.8.0.7\",\"public_key\":\"DEVICEPUBLIC=\",\"private_key\":\"DEVICEPRIVATE=\"}}}}";
        /// <summary>
        /// Quoted because the name contains a '$'.
        /// </summary>
        const string ServiceName = "\"WireGuardTunnel$dsd-vpn\"";

        readonly ServerFixture server;
        readonly string config = Path.Combine(ServerFixture.Folder, "dsd-vpn.conf");

        public ServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        void WaitForStatus(int status)
        {
            // Skips updates with other statuses until the wanted one arrives.
            server.Receive("updateConnectionStatus", message => (int)message["args"]["status"] == status);
        }

        [Fact]
        public void ConnectInstallsTheTunnelDisconnectRemovesIt()
        {
            // The monitor sends the free quota on its first tick with a tunnel after a tick without one.
            Thread.Sleep(1100);
            server.Send(Connect);
            WaitForStatus(2);
            server.Receive("updateFreeQuota");

            string text = File.ReadAllText(config);
            Assert.Contains("Address = 10.8.0.7/24\r\n", text);
            Assert.Contains("DNS = 1.1.1.1\r\n", text);
            Assert.Contains("PrivateKey = DEVICEPRIVATE=\r\n", text);
            Assert.Contains("Endpoint = vpn.example.com:51820\r\n", text);
            Assert.Contains("PublicKey = SERVERKEY=\r\n", text);
            var (code, output) = ServerFixture.Sc("query " + ServiceName);
            Assert.Equal(0, code);
            // The escaped quotes from Service.Add arrive as plain quotes, and the executable
            // running here is mono-sgen in Folder.
            Assert.Contains($"binPath= \"{ServerFixture.Folder}/mono-sgen\" /service \"{config}\" start= demand depend= Nsi/TcpIp", output);
            Assert.Contains("\nsidtype unrestricted\nstart\n", output);

            server.Send("{\"method\":\"disconnect\"}");
            WaitForStatus(0);
            // A failing query after disconnect means the service was deleted.
            Assert.NotEqual(0, ServerFixture.Sc("query " + ServiceName).code);
        }

        [Fact]
        public void ConnectWithoutDeviceChangesNothing()
        {
            // Without the device part the server reports status 0 and creates no service.
            server.Send("{\"method\":\"connect\",\"args\":{\"server\":{\"address\":\"vpn.example.com\"}}}");
            server.Send("{\"method\":\"requestConnectionStatus\"}");

            Assert.Equal(0, (int)server.Receive("updateConnectionStatus")["args"]["status"]);
            Assert.NotEqual(0, ServerFixture.Sc("query " + ServiceName).code);
        }

        [Fact]
        public void MonitorFollowsTheServiceChangedFromOutside()
        {
            server.Send(Connect);
            WaitForStatus(2);

            // Deleting and recreating the service with sc.exe moves the reported status to 0 and
            // back to 2 with no message from the page.
            Assert.Equal(0, ServerFixture.Sc("delete " + ServiceName).code);
            WaitForStatus(0);

            Assert.Equal(0, ServerFixture.Sc("create " + ServiceName).code);
            WaitForStatus(2);

            server.Send("{\"method\":\"disconnect\"}");
            WaitForStatus(0);
            Assert.NotEqual(0, ServerFixture.Sc("query " + ServiceName).code);
        }
    }
}
