/*
 * Static registry with one shared instance of each page, the main window reference, and the
 * current page, so pages and the window can reach each other without passing references. The
 * static initializers build every page on first access to the class, which is why config must be
 * loaded before then. Status text goes to a TextBlock named PageStatusTextBlock on a given page.
 */
using DrataZa.data.config;
using DrataZa.pages.launcher;
using DrataZa.pages.swg;
using DrataZa.pages.wotlk;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DrataZa
{
    public static class PageHandler
    {
        public static MainWindow mainREF { get; set; }

        // ✅ Shared pages

        public static HomePage HomePageREF { get; set; } = new HomePage();
        public static wotlkPage WotLKPageREF { get; set; } = new wotlkPage();
        public static SWGServerPage SWGPageREF { get; set; } = new SWGServerPage();
        /// <summary>
        /// Starts as the WotLK page; initializers run in textual order, so WotLKPageREF already
        /// exists here.
        /// </summary>
        public static Page CurrentPage { get; set; } = WotLKPageREF;
        public static WoWSettingsPage WoWSettingsPageREF { get; set; } = new WoWSettingsPage();
        public static SWGSettingsPage SWGSettingsPageREF { get; set; } = new SWGSettingsPage();
        public static NewsPage NewsPageREF { get; set; } = new NewsPage();

        // ✅ Shared HttpClient
        public static readonly HttpClient httpClient = new HttpClient();

        public static void SetCurrentPage(Page page)
        {
            CurrentPage = page;
        }

        // ✅ Update log box on specific page
        public static void UpdateStatusOnPage(Page page, string message)
        {
            // Null pages and empty messages are ignored, so this method cannot clear a status to
            // empty.
            if (page == null || string.IsNullOrEmpty(message)) return;

            // FindName searches the page's XAML namescope; a page without that element is skipped
            // with no error.
            var box = page.FindName("PageStatusTextBlock") as TextBlock;
            if (box != null)
            {
                box.Text = message;
            }
        }

        // ✅ Update log box for current page
        public static void UpdateStatusOnCurrent(string message)
        {
            UpdateStatusOnPage(CurrentPage, message);
        }
    }
}
