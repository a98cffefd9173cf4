using DrataZa.data.config;
using DrataZa.data.wotlk;
using System.IO;
using System.Net.Sockets;
using System.Xml.Linq;
using DownloadHandler = DrataZa.data.swg.DownloadHandler;

namespace DrataZa.pages.swg
{
    /// <summary>
    /// The SWG pages' DataContext: the zone server's status and player count, and the SWG
    /// download progress item.
    /// </summary>
    public class SWGPageViewModel
    {
        public WoWStatus Status { get; } = new WoWStatus();
        public DownloadItem DownloadItem => DownloadHandler.ItemREF;

        /// <summary>
        /// The zone server's status port sends one XML document on connect and closes, e.g.
        /// &lt;zoneServer&gt;&lt;status&gt;up&lt;/status&gt;&lt;users&gt;&lt;connected&gt;12&lt;/connected&gt;...&lt;/users&gt;&lt;/zoneServer&gt;.
        /// Never throws. Any failure, network or parse, yields ("error", 0).
        /// </summary>
        public async Task LoadServerStatusAsync()
        {
            string statusSWG = "error";
            int playersSWG = 0;
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(LauncherClientVariables.swgStatusAddress, LauncherClientVariables.swgStatusPort);
                using var reader = new StreamReader(client.GetStream());
                var zoneServer = XDocument.Parse((await reader.ReadToEndAsync()).Trim('\0', ' ', '\r', '\n')).Root;

                string? status = zoneServer?.Element("status")?.Value;
                if (status != null)
                {
                    statusSWG = status;
                    int.TryParse(zoneServer?.Element("users")?.Element("connected")?.Value, out playersSWG);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching SWG status: " + ex.Message);
            }
            Status.status = statusSWG;
            Status.players = playersSWG;
        }
    }
}
