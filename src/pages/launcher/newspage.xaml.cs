using Markdig;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace DrataZa.pages.launcher
{
    /// <summary>
    /// This is a plain data holder. Date is kept as text and never parsed.
    /// </summary>
    public class NewsItem
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string Date { get; set; }
        public string CommitUrl { get; set; }
    }

    /// <summary>
    /// Interaction logic for NewsPage.xaml
    /// </summary>
    public partial class NewsPage : Page
    {
        /// <summary>
        /// WebView2 setup is asynchronous and a constructor cannot await it, so loading is deferred
        /// to the Loaded event.
        /// </summary>
        public NewsPage()
        {
            InitializeComponent();
            // If you want to cache this page across navigations:
            PageHandler.NewsPageREF = this;

            Loaded += NewsPage_Loaded;
        }

        /// <summary>
        /// Loaded fires every time the page enters the visual tree, so returning to this page
        /// repeats the whole download. Because the method is async void, every failure is caught
        /// here, a missing WebView2 runtime and a timed-out download included.
        /// </summary>
        private async void NewsPage_Loaded(object sender, RoutedEventArgs e)
        {
            using var http = new HttpClient();
            try
            {
                // 1) Ensure WebView2 core is ready
                await PatchWebView.EnsureCoreWebView2Async();

                // 2) Make the WebView’s own background transparent
                PatchWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;

                // The patch notes are static content and need no scripting
                PatchWebView.CoreWebView2.Settings.IsScriptEnabled = false;

                // This maps the host "app" to the process working directory ("."), which is not
                // necessarily the executable's folder.
                PatchWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
        "app", ".", CoreWebView2HostResourceAccessKind.Allow);


                const string markdownUrl =
                "https://patchnotes.example/README.md";

                // 1) Download & convert Markdown to HTML
                string markdown = await http.GetStringAsync(markdownUrl);
                // With DisableHtml, raw HTML inside the Markdown is not emitted as markup, so the
                // downloaded text cannot inject tags into the page.
                var pipeline = new MarkdownPipelineBuilder().DisableHtml().Build();
                string htmlBody = Markdown.ToHtml(markdown, pipeline);     // Markdig.Markdown.ToHtml
                // Doubled braces become literal CSS braces in the interpolated string; only
                // {htmlBody} is substituted.
                string fullHtml = $@"
                        <html>
                        <head>
                            <style>
                                body {{
                                    margin: 0;
                                    padding: 20px;
                                    font-family: Arial, sans-serif;
                                    color: #eee;
                                    /* make body itself transparent so the DIV shows */
                                    background-color: transparent;
                                }}

                                /* wrap everything in a semi‐opaque panel */
                                .panel {{
                                    background-color: rgba(10, 10, 10, 0.7);   /* adjust alpha as needed */
                                    padding: 20px;
                                    border-radius: 8px;
                                }}

                                h1, h2, h3 {{
                                    color: #ffc107;
                                }}
                                code {{
                                    background-color: #333;
                                    padding: 2px 4px;
                                    border-radius: 4px;
                                    font-family: Consolas, monospace;
                                }}
                                pre {{
                                    background-color: #222;
                                    padding: 10px;
                                    border-radius: 5px;
                                    overflow-x: auto;
                                }}
                                a {{
                                    color: #80d4ff;
                                }}
                            </style>
                        </head>
                        <body>
                            <div class='panel'>
                                {htmlBody}
                            </div>
                        </body>
                        </html>";
                PatchWebView.NavigateToString(fullHtml);
            }
            catch (Exception ex)
            {
                // The web view is left without the notes and the error goes to debug output.
                System.Diagnostics.Debug.WriteLine("Error loading patch notes: " + ex.Message);
            }
            finally
            {
                http?.Dispose();
            }
        }
    }
}
