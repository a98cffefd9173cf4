/*
 * Shows a news feed on the launcher's home page, built from a GitHub repository's commit list.
 * When the page raises Loaded, LoadNewsAsync downloads the commits through the shared
 * PageHandler.httpClient. It turns each usable commit into a NewsItem in the bound NewsItems
 * collection. Clicking a list entry, a button or a hyperlink opens the commit page with the
 * system's default handler. Any failure is reported in an AppMessageBox instead of being thrown.
 */
using DrataZa.appdata;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace DrataZa.pages.launcher
{
    public partial class HomePage : Page
    {
        /// <summary>
        /// The ObservableCollection lets items added during loading appear in the bound list
        /// without any manual refresh.
        /// </summary>
        public ObservableCollection<NewsItem> NewsItems { get; set; } = new ObservableCollection<NewsItem>();

        public HomePage()
        {
            InitializeComponent();
            PageHandler.HomePageREF = this;
            PageHandler.CurrentPage = this;
            // Bindings in the XAML then resolve against this page's own properties, such as
            // NewsItems.
            DataContext = this; // Bind to the collection
            // Loading waits until the page is in the visual tree, and it runs again each time
            // Loaded fires.
            Loaded += HomePage_Loaded;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and every exception must be caught
        /// inside.
        /// </summary>
        public async void LoadNewsAsync()
        {
            string masterUrl = "https://api.github.com/repos/example-user/example-server/commits?sha=live";

            try
            {
                var masterRequest = new HttpRequestMessage(HttpMethod.Get, masterUrl);
                // The GitHub API refuses requests that carry no User-Agent header.
                masterRequest.Headers.Add("User-Agent", "ElvanixLauncher");

                var masterResponse = await PageHandler.httpClient.SendAsync(masterRequest);
                // A non-success status throws here, which sends control to the catch block below.
                masterResponse.EnsureSuccessStatusCode();

                string masterJson = await masterResponse.Content.ReadAsStringAsync();
                // The DTO property names are lowercase because System.Text.Json matches JSON keys
                // case-sensitively by default.
                var masterCommits = JsonSerializer.Deserialize<List<GitHubCommit>>(masterJson);

                if (masterCommits != null)
                {
                    // Clearing happens only after a successful download, so a failed request
                    // leaves the previous items visible.
                    NewsItems.Clear();
                    foreach (var commit in masterCommits)
                    {
                        // Null check on the msg structure
                        if (commit == null || commit.commit == null || commit.commit.author == null)
                            continue;

                        string message = commit.commit.message ?? "No message.";
                        // Split always yields at least one element, so the title is the message's
                        // first line. For example, "Fix login\n\nDetails" gives "Fix login", while
                        // Description keeps the full text.
                        string title = message.Split('\n').FirstOrDefault() ?? "No Title";
                        string author = commit.commit.author.name ?? "Unknown Author";
                        string dateStr = "Unknown Date";

                        if (DateTime.TryParse(commit.commit.author.date, out var date))
                        {
                            // The "g" format produces a short date and time in the current
                            // culture. An unparsable value keeps "Unknown Date".
                            dateStr = date.ToString("g");
                        }

                        string url = "https://github.com/example-user/example-server/commit/" + (commit.sha ?? "unknown");

                        NewsItems.Add(
                            new NewsItem
                            {
                                Title = title,
                                Description = message,
                                Author = author,
                                Date = dateStr,
                                CommitUrl = url
                            }
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                AppMessageBox dialog = new AppMessageBox("Error", "Failed to load news: " + ex.Message);
                dialog.ShowDialog();
            }
        }

       
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URL to the default browser instead of trying to run it as
            // an executable. Marking the event handled stops the hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void CommitItem_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose CommandParameter is a string is acted on; any other sender is
            // ignored.
            if (sender is Button button && button.CommandParameter is string url)
            {
                try
                {
                    Process.Start(new ProcessStartInfo() { FileName = url, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    AppMessageBox dialog = new AppMessageBox("Error", "Failed to open link: " + ex.Message);
                    dialog.ShowDialog();
                }
            }
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListViewItem item && item.DataContext is NewsItem newsItem)
            {
                // Entries without a URL are ignored, so clicking them does nothing.
                if (!string.IsNullOrEmpty(newsItem.CommitUrl))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo() { FileName = newsItem.CommitUrl, UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        AppMessageBox dialog = new AppMessageBox("Error", "Failed to open link: " + ex.Message);
                        dialog.ShowDialog();
                    }
                }
            }
        }

        private void HomePage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadNewsAsync();
        }
        /// <summary>
        /// These nested types mirror only the JSON fields the loader reads; any other fields in the
        /// response are ignored during deserialization.
        /// </summary>
        public class GitHubCommit
        {
            public string? sha { get; set; }
            public CommitDetail? commit { get; set; }
        }

        public class CommitDetail
        {
            public CommitAuthor? author { get; set; }
            public string? message { get; set; }
        }

        public class CommitAuthor
        {
            public string? name { get; set; }
            /// <summary>
            /// The date is kept as a string and parsed later with TryParse, so a malformed date
            /// cannot make deserialization fail.
            /// </summary>
            public string? date { get; set; }
        }
    }
}
