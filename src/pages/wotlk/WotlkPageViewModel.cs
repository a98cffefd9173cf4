using DrataZa.data.wotlk;

namespace DrataZa.pages.wotlk
{
    /// <summary>
    /// The WotLK page's DataContext: the realm status and the download progress item, both held
    /// in DownloadHandler.
    /// </summary>
    public class WotlkPageViewModel
    {
        public WoWStatus Status => DownloadHandler.Status;
        public DownloadItem DownloadItem => DownloadHandler.WOWItemREF;

        /// <summary>
        /// Never throws: GetServerStatusAsync turns any failure into ("error", 0).
        /// </summary>
        public async Task LoadServerStatusAsync()
        {
            var (statusWoW, playersWoW) = await wotlk.Status.GetServerStatusAsync();
            DownloadHandler.Status.status = statusWoW;
            DownloadHandler.Status.players = playersWoW;
        }
    }
}
