using DrataZa.data.wotlk;

namespace DrataZa.data.swg
{
    /// <summary>
    /// The SWG page's own progress item, kept apart from WoW's WOWItemREF.
    /// </summary>
    internal class DownloadHandler
    {
        public static DownloadItem ItemREF { get; set; } = new DownloadItem();
    }
}
