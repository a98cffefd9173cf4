/*
 * Drives both page view models against local endpoints. WoW uses an HTTP TestServer that returns
 * JSON, and SWG uses a raw TcpListener that writes one XML document and closes. The failure cases
 * point at a port from FreePort, where nothing listens. LauncherClientVariables is static, so each
 * test sets the address it needs before building the view model.
 */
using DrataZa.data.config;
using DrataZa.pages.swg;
using DrataZa.pages.wotlk;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DrataZa.Tests
{
    public class StatusTests
    {
        [Fact]
        public async Task WoWRealmStatusReachesTheView()
        {
            using var server = new TestServer();
            // The JSON fields Status and Players are expected to reach the view as "Online" and
            // 12.
            server.Files["status.php"] = Encoding.UTF8.GetBytes("{\"Status\":\"Online\",\"Players\":12}");
            LauncherClientVariables.wowStatusUrl = server.Url + "status.php";
            var viewModel = new WotlkPageViewModel();

            await viewModel.LoadServerStatusAsync();

            Assert.Equal("Online", viewModel.Status.status);
            Assert.Equal(12, viewModel.Status.players);
        }

        [Fact]
        public async Task UnreachableWoWStatusGivesError()
        {
            // Nothing listens on this port, so the connection is refused. That must end in the
            // error pair and not in an exception escaping the view model.
            LauncherClientVariables.wowStatusUrl = $"http://127.0.0.1:{TestServer.FreePort()}/status.php";
            var viewModel = new WotlkPageViewModel();

            await viewModel.LoadServerStatusAsync();

            Assert.Equal("error", viewModel.Status.status);
            Assert.Equal(0, viewModel.Status.players);
        }

        [Fact]
        public async Task SWGZoneServerStatusReachesTheView()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint and
            // handed to the view model.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            LauncherClientVariables.swgStatusAddress = "127.0.0.1";
            LauncherClientVariables.swgStatusPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            var serve = Task.Run(async () =>
            {
                // Only one client is accepted. Disposing it after the write closes the connection,
                // and that is what lets ReadToEndAsync in the view model finish.
                using var client = await listener.AcceptTcpClientAsync();
                byte[] xml = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><zoneServer><name>AncientEmpire</name><status>up</status>"
                    + "<users><connected>37</connected><max>500</max></users></zoneServer>");
                await client.GetStream().WriteAsync(xml);
            });
            var viewModel = new SWGPageViewModel();

            await viewModel.LoadServerStatusAsync();
            // Awaiting the server task makes any exception on the listener side fail the test.
            await serve;
            listener.Stop();

            Assert.Equal("up", viewModel.Status.status);
            Assert.Equal(37, viewModel.Status.players);
        }

        [Fact]
        public async Task ClosedSWGStatusPortGivesError()
        {
            LauncherClientVariables.swgStatusAddress = "127.0.0.1";
            // With no listener, ConnectAsync fails and the catch leaves the defaults "error" and
            // 0.
            LauncherClientVariables.swgStatusPort = TestServer.FreePort();
            var viewModel = new SWGPageViewModel();

            await viewModel.LoadServerStatusAsync();

            Assert.Equal("error", viewModel.Status.status);
            Assert.Equal(0, viewModel.Status.players);
        }
    }
}
