/*
 * Fetches the server status JSON and reduces it to a status string and a player count without ever
 * throwing. A null deserialization returns ("unknown", 0), and any exception returns ("error", 0)
 * after writing the message to the console.
 */
using DrataZa.data.config;
using DrataZa.data.wotlk;
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DrataZa.pages.wotlk
{
    public static class Status
    {
        public static async Task<(string statusWoW, int playersWoW)> GetServerStatusAsync()
        {
            try
            {
                // Creates its own HttpClient on each call instead of using PageHandler's shared
                // one.
                using (var httpClient = new HttpClient())
                {
                    string response = await httpClient.GetStringAsync(LauncherClientVariables.wowStatusUrl);

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true // handles status, statusWoW, etc.
                    };

                    var data = JsonSerializer.Deserialize<WoWStatus>(response, options);
                    if (data != null)
                    {
                        // A missing status becomes a fixed placeholder string, while players keeps
                        // whatever the JSON held.
                        return (data.status ?? "pickles", data.players);
                    }

                    return ("unknown", 0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error fetching status: " + ex.Message);
                return ("error", 0);
            }
        }
    }
}
