/*
 * Defines the shared state and data shapes for WoW downloads. DownloadHandler keeps one
 * DownloadItem, a news collection and a WoWStatus as static properties, so every caller reads and
 * replaces the same objects. ManifestData wraps a list of ManifestFile entries, each with a name,
 * path, url, hash and size.
 */
using System.Collections.ObjectModel;

namespace DrataZa.data.wotlk
{
    public class WoWNewsItem
    {
        public string Title { get; set; }
        public string Date { get; set; }
        public string Content { get; set; }
    }

    internal class DownloadHandler
    {
        public DownloadHandler() { }


        public static DownloadItem WOWItemREF { get; set; } = new DownloadItem();
        /// <summary>
        /// ObservableCollection raises change events on add, remove and clear, so listeners see
        /// updates without reassignment.
        /// </summary>
        public static ObservableCollection<WoWNewsItem> WoWNewsItems { get; set; } = new ObservableCollection<WoWNewsItem>();

        public static WoWStatus Status { get; set; } = new WoWStatus();
    }
    public class ManifestFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
    }

    public class ManifestData
    {
        public List<ManifestFile> Manifest { get; set; }
    }
}
