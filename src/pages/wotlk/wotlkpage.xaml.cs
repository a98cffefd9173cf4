/*
 * Code-behind for the WotLK game tab, plus a converter that colours realm status text. The page
 * picks one main button image (install, update or play) from the saved installed flag, whether
 * Wow.exe exists in the configured folder, and a pending-patch flag. Its click handler then
 * downloads, patches or launches the game. Download, verify and patch work is delegated to
 * ManifestManager, with progress copied into DownloadHandler.WOWItemREF on the UI thread. Nearly
 * every state change ends by calling enableButtons or setPlayButton(setButtonText()) so the image
 * matches the new state. When the page loads it also fetches Markdown patch notes and shows them
 * as HTML in a WebView2.
 */
using DrataZa.appdata;
using DrataZa.data.config;
using DrataZa.data.wotlk;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using System.IO;

namespace DrataZa.pages.wotlk
{
    /// <summary>
    /// One-way binding converter that turns a status string into a brush; ConvertBack throws, so it
    /// cannot serve a two-way binding.
    /// </summary>
    public class StatusToColorConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Convert a "Status" string of "Online"/"Down"/"Up"/etc. to a SolidColorBrush
            string stat = value as string;

            // Matching ignores case through ToLower. A null or non-string value makes stat null,
            // the switch then gets null and falls to the white default.
            switch (stat?.ToLower())
            {
                case "online":
                case "up":
                    return Brushes.LimeGreen;       // green
                case "offline":
                case "down":
                // "pickles" is treated like "down", so it is drawn red.
                case "pickles":
                    return Brushes.Red;       // red
                default:
                    return Brushes.White;     // fallback
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotImplementedException();
    }



    public partial class wotlkPage : Page
    {
        /// <summary>
        /// Created in the constructor and used as the DataContext, so XAML bindings resolve against
        /// it.
        /// </summary>
        WotlkPageViewModel? _viewModel;
        /// <summary>
        /// Set when a patch is found to be required. While it is true, setButtonText can return
        /// "updatebutton" and the click handler patches instead of launching; the click handler
        /// clears it before patching.
        /// </summary>
        private bool patchUpdatePending = false;
        // The play button's hover handlers now on it, removed before setPlayButton adds its own
        private System.Windows.Input.MouseEventHandler? playEnter, playLeave;
        /// <summary>
        /// A copy of the config flag taken once when the page is built, before the constructor runs
        /// setButtonText. updateCheck reads this copy, while the other methods read
        /// ConfigFileVariables.WoWInstalled directly.
        /// </summary>
        public bool WoWInstalled = ConfigFileVariables.WoWInstalled;
        /// <summary>
        /// True only when the configured install directory is non-blank; the play and download
        /// branches of PlayInstallUpdateClick need it.
        /// </summary>
        public bool WoWDirSet = false;
        /// <summary>
        /// True while VerifyFiles runs. enableButtons does nothing while it is set, and updateCheck
        /// will not flag a patch.
        /// </summary>
        public bool WOWVerify = false;

        /// <summary>
        /// Order matters here: the button image is computed first, which may correct the saved
        /// installed flag from Wow.exe's presence. Then the directory flag is set, and the async
        /// patch check and server-status load start without being awaited.
        /// </summary>
        public wotlkPage()
        {
            InitializeComponent();

            // Registers this instance as a global reference so other pages, such as the settings
            // page, can reach it.
            PageHandler.WotLKPageREF = this;
            PageHandler.CurrentPage = this;

            // Create & assign the view model

            _viewModel = new WotlkPageViewModel();
            DataContext = _viewModel;
            setPlayButton(setButtonText());
            configCheckOnLoad(); // set WoWDirSet to true or false.
            FileSizeTextBlock.Visibility = Visibility.Hidden;
            updateCheck();
            // Load the data (news, realm status, etc.)
            _viewModel.LoadServerStatusAsync();

            this.Loaded += NewsPage_Loaded;
        }

        /// <summary>
        /// Sets WoWDirSet from the configured directory without prompting; CheckWoWInstallDirectory
        /// is the variant that shows a dialog.
        /// </summary>
        public void configCheckOnLoad()
        {
            if (string.IsNullOrWhiteSpace(ConfigFileVariables.WoWInstallDirectory))
            {            
                WoWDirSet = false;
            }
            else
            {
                WoWDirSet = true;
            }
        }

        /// <summary>
        /// On a blank directory it only shows the dialog and leaves WoWDirSet unchanged.
        /// </summary>
        public void CheckWoWInstallDirectory()
        {
            if (string.IsNullOrWhiteSpace(ConfigFileVariables.WoWInstallDirectory))
            {
                AppMessageBox messageBox = new AppMessageBox("Configuration Required", "WoW install directory is not set. Please select the directory.");
                messageBox.ShowDialog();
            }else
            {
                WoWDirSet = true;
            }
        }

        /// <summary>
        /// async void, so callers cannot await it and an exception thrown after the first await is
        /// not returned to them. It redownloads files against the manifest, then checks for a
        /// patch.
        /// </summary>
        public async void VerifyFiles(){
            // Set before enableButtons, so the enableButtons(false) call right after it is
            // skipped.
            WOWVerify = true;
            enableButtons(false);


            // Progress<T> posts each report to the context it was created on, so these property
            // writes happen on the UI thread.
            var progress = new Progress<DownloadItem>(item =>
            {
                DownloadHandler.WOWItemREF.FileName = item.FileName;
                DownloadHandler.WOWItemREF.FileSize = item.FileSize;
                DownloadHandler.WOWItemREF.BytesRemaining = item.BytesRemaining;
            });

            await ManifestManager.CheckAndUpdateFiles(progress, DownloadHandler.WOWItemREF);
            // After updating, check for patch updates
            bool patchRequired = await ManifestManager.CheckPatchRequired(progress);
            // When a patch is required and the game is installed, the early return leaves
            // patchUpdatePending true, so the button shows the update image.
            if (patchRequired)
            {
                // The live config flag, so a game installed during this session is patched too.
                // When it is false, a required patch only refreshes the button image.
                if (ConfigFileVariables.WoWInstalled)
                {
                    patchUpdatePending = true;
                    setPlayButton(setButtonText());
                    enableButtons(true);
                    WOWVerify = false;
                    return;
                }
            }
            // Cleared before enableButtons so that call is not skipped.
            WOWVerify = false;
            enableButtons(true);
            setPlayButton(setButtonText());
        }


        /// <summary>
        /// Returns the base image name for setPlayButton and may rewrite
        /// ConfigFileVariables.WoWInstalled to match the disk. Example: flag false and Wow.exe
        /// present gives the flag true and "playbutton"; flag true and Wow.exe missing gives the
        /// flag false and "installButton". Only the flag-true path can return "updatebutton", which
        /// needs patchUpdatePending.
        /// </summary>
        public string setButtonText()
        {
            // Combine the directory + "\Wow.exe"
            string wowExePath = System.IO.Path.Combine(
                ConfigFileVariables.WoWInstallDirectory,
                "Wow.exe"
            );
            // Check if Wow.exe exists
            if (!ConfigFileVariables.WoWInstalled) {
                // When the flag starts false, a pending patch is ignored: the result is playbutton
                // or installbutton.
                if (File.Exists(wowExePath))
                {
                    ConfigFileVariables.WoWInstalled = true;
                    return "playbutton";
                }
                else{
                    ConfigFileVariables.WoWInstalled = false;
                    return "installbutton";
                }            
            }
            else
            {
                // If WoWInstalled is true, but file doesn't exist, reset installed flag
                if (ConfigFileVariables.WoWInstalled && !File.Exists(wowExePath))
                {
                    ConfigFileVariables.WoWInstalled = false;
                    return "installButton";
                }

                // If WoWInstalled is true & Wow.exe exists & patch pending
                else if (ConfigFileVariables.WoWInstalled && File.Exists(wowExePath) && patchUpdatePending)
                {
                    return "updatebutton";
                }
                //if WoWInstalled is true & Wow.exe exists & patch not pending
                else if (ConfigFileVariables.WoWInstalled && File.Exists(wowExePath) && !patchUpdatePending)
                {
                    return "playbutton";
                }
                // Reached only if neither File.Exists check agrees, for example if the file state
                // changes between the checks.
                return "installbutton";
        
            }
        }

        /// <summary>
        /// Runs from the constructor without being awaited; it only checks for a patch and never
        /// downloads files.
        /// </summary>
        public async void updateCheck()
        { // updateCheck triggers only patch
            var progress = new Progress<DownloadItem>(item =>
            {
                DownloadHandler.WOWItemREF.FileName = item.FileName;
                DownloadHandler.WOWItemREF.FileSize = item.FileSize;
                DownloadHandler.WOWItemREF.BytesRemaining = item.BytesRemaining;
            });

            // Check for patch updates
            bool patchRequired = await ManifestManager.CheckPatchRequired(progress);
            if (patchRequired)
            {
                // Uses the construction-time WoWInstalled copy, and skips while a verify is
                // running, which then handles the patch result itself.
                if (WoWInstalled && !WOWVerify)
                {
                    patchUpdatePending = true;
                    // enableButtons(true) below recomputes the image through setButtonText, which
                    // also yields "updatebutton" while the flag is set and Wow.exe exists.
                    setPlayButton("updatebutton");
                    enableButtons(true);
                    return;
                }
            }
        }

        /// <summary>
        /// Full download for a game that is not installed yet. It blocks the buttons, syncs files
        /// with the manifest, then checks for a patch.
        /// </summary>
        public async void StartDownload()
        {
            enableButtons(false);

            // Create a progress reporter
            var progress = new Progress<DownloadItem>(item =>
            {
                DownloadHandler.WOWItemREF.FileName = item.FileName;
                DownloadHandler.WOWItemREF.FileSize = item.FileSize;
                DownloadHandler.WOWItemREF.BytesRemaining = item.BytesRemaining;
            });
            await ManifestManager.CheckAndUpdateFiles(progress, DownloadHandler.WOWItemREF);

            // After updating, check for patch updates
            bool patchRequired = await ManifestManager.CheckPatchRequired(progress);
            // If a patch is needed, the button switches to update, and the next click runs
            // StartPatchUpdate.
            if (patchRequired)
            {
                patchUpdatePending = true;
                setPlayButton("updatebutton");
                enableButtons(true);
                return;
            }

            enableButtons(true);
            setButtonText();
        }

        /// <summary>
        /// The checks run in a fixed order: a pending patch wins over playing, and download happens
        /// only when the directory is set but the game is not installed. If no branch matches, for
        /// example when no directory is set, the click does nothing.
        /// </summary>
        public void PlayInstallUpdateClick(object sender, RoutedEventArgs e)
        {
            // Clearing the flag first means that when StartPatchUpdate recomputes the image, it
            // shows play instead of update.
            if (patchUpdatePending && ConfigFileVariables.WoWInstallDirectory != null && ConfigFileVariables.WoWInstalled)
            {
                patchUpdatePending = false; //reset toggle
                StartPatchUpdate();
            }
            else if (WoWDirSet && ConfigFileVariables.WoWInstalled && ConfigFileVariables.WoWInstallDirectory != null) //play
            {
                // Launch path: clear the game's Cache folder, start Wow.exe from its own folder,
                // and lock the buttons until the process exits.
                string wowFolder = ConfigFileVariables.WoWInstallDirectory;
                string wowExePath = Path.Combine(wowFolder, "Wow.exe");

                if (File.Exists(wowExePath) && wowExePath != null)
                {
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = wowExePath,
                            UseShellExecute = true,
                            WorkingDirectory = Path.GetDirectoryName(wowExePath)
                        },
                        EnableRaisingEvents = true
                    };

                    // Exited is raised off the UI thread, and only because EnableRaisingEvents is
                    // set, so button changes are marshalled to the dispatcher. The process is
                    // released once it exits.
                    process.Exited += (s, p) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            enableButtons(true); // Re-enable buttons when game closes
                        });
                        process.Dispose();
                    };

                    // The cache delete is inside the try, so a failed delete also skips the launch
                    // and shows the launch error.
                    try
                    {
                        // Delete Cache Directory before launching
                        string cachePath = Path.Combine(wowFolder, "Cache");
                        if (Directory.Exists(cachePath))
                        {
                            Directory.Delete(cachePath, true); // true = recursive delete
                        }


                        // The buttons are disabled only after Start succeeds; Exited later enables
                        // them again.
                        process.Start();
                        enableButtons(false); // Disable buttons while game is running
                    }
                    catch (Exception ex)
                    {
                        AppMessageBox errorBox = new AppMessageBox("Launch Error", "Failed to launch game.\n\n" + ex.Message);
                        errorBox.ShowDialog();
                    }
                }
                else
                {
                    AppMessageBox errorBox = new AppMessageBox("Error", "Game executable not found!");
                    errorBox.ShowDialog();
                    // Saved to config so the next start also sees the game as not installed;
                    // setButtonText then returns the install image.
                    ConfigFileVariables.WoWInstalled = false;
                    ConfigManager.SaveConfig();
                    // Update the button image to reflect the correct state
                    setPlayButton(setButtonText());
                }
            }
            else if (WoWDirSet && !ConfigFileVariables.WoWInstalled)
            { //download
                // Not awaited; StartDownload manages the button state itself.
                StartDownload();
            }
        }


        /// <summary>
        /// Runs the patch, then treats the game as installed and saves that to config. It does this
        /// without checking whether RunPatchUpdate succeeded; if that call throws, the code after
        /// it does not run.
        /// </summary>
        public async void StartPatchUpdate()
        {
            enableButtons(false);
            var patchProgress = new Progress<DownloadItem>(item =>
            {
                DownloadHandler.WOWItemREF.FileName = item.FileName;
                DownloadHandler.WOWItemREF.FileSize = item.FileSize;
                DownloadHandler.WOWItemREF.BytesRemaining = item.BytesRemaining;
            });

            await ManifestManager.RunPatchUpdate(patchProgress, DownloadHandler.WOWItemREF);
            {
                enableButtons(true);
                ConfigFileVariables.WoWInstalled = true;
                ConfigManager.SaveConfig();
                setPlayButton(setButtonText());

            }

        }



        /// <summary>
        /// Sets the main window border to a fixed bundled background image; nothing happens if the
        /// main window reference is null.
        /// </summary>
        public void setLauncherTheme()
        {
            ImageBrush imageBrush = new ImageBrush();
            imageBrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/data/img/main/malevolentBG.png"));
            imageBrush.Stretch = Stretch.UniformToFill;

            if (PageHandler.mainREF != null)
            {
                PageHandler.mainREF.MainBorder.Background = imageBrush;
            }            
        }

        /// <summary>
        /// Enables or disables the main button and, if the settings page exists, its verify and
        /// change-directory buttons, then redraws their images. The whole call is skipped while
        /// WOWVerify is true.
        /// </summary>
        public void enableButtons(bool enable)
        {
            if (!WOWVerify)
            {
                PlayInstallUpdate.IsEnabled = enable;
                // IsEnabled is set first because setPlayButton picks the normal or grey images
                // from it.
                setPlayButton(setButtonText());

                if (PageHandler.WoWSettingsPageREF != null)
                {
                    // These buttons are in the WoW settings page


                    PageHandler.WoWSettingsPageREF.VerifyFilesButton.IsEnabled = enable;
                    PageHandler.WoWSettingsPageREF.ChangeDirectoryButton.IsEnabled = enable;

                    // The normal and hover names are passed whether enabling or disabling.
                    PageHandler.WoWSettingsPageREF.setVerifyFilesButton("verifybutton", "verifybutton-hover");
                    PageHandler.WoWSettingsPageREF.setChangeDirectoryButton("directoryButton", "directoryButton-hover");

                }
            }
        }

        /// <summary>
        /// imageName is a base name under data/img/wotlk. Enabled uses "{name}.png" with
        /// "{name}-hover.png" on hover, and disabled uses "{name}-grey.png" for both. For example,
        /// "playbutton" gives playbutton.png, playbutton-hover.png or playbutton-grey.png.
        /// IsEnabled must already be set, since it picks the set.
        /// </summary>
        public void setPlayButton(string imageName)
        {
            try
            {
                // Removing the previous handlers first stops hover handlers from piling up across
                // calls; on the first call the fields are null and the removal has no effect.
                PlayInstallUpdate.MouseEnter -= playEnter;
                PlayInstallUpdate.MouseLeave -= playLeave;
                // Each brush is captured by its handler lambda, so hover swaps between the two
                // brushes built in this call.
                if (PlayInstallUpdate.IsEnabled)
                {
                    // Configure ImageBrush
                    var brush = new ImageBrush
                    {
                        ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{imageName}.png", UriKind.Absolute)),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    PlayInstallUpdate.Background = brush;

                    // Configure ImageBrush
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{imageName}-hover.png", UriKind.Absolute)),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    PlayInstallUpdate.MouseEnter += playEnter = (s, e) => PlayInstallUpdate.Background = hoverBrush;
                    PlayInstallUpdate.MouseLeave += playLeave = (s, e) => PlayInstallUpdate.Background = brush;
                }
                else
                {
                    // Configure ImageBrush
                    var brush = new ImageBrush
                    {
                        ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{imageName}-grey.png", UriKind.Absolute)),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    PlayInstallUpdate.Background = brush;

                    // Configure ImageBrush
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{imageName}-grey.png", UriKind.Absolute)),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    // When disabled, both handlers set the grey image, so hovering does not change
                    // the button.
                    PlayInstallUpdate.MouseEnter += playEnter = (s, e) => PlayInstallUpdate.Background = hoverBrush;
                    PlayInstallUpdate.MouseLeave += playLeave = (s, e) => PlayInstallUpdate.Background = brush;

                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Error setting WoW play button image: " + ex.Message);
            }
        }


        /// <summary>
        /// Shows the shared settings page in the main window's frame. SetCurrentPage is called even
        /// when the main window reference is null and no navigation happens.
        /// </summary>
        public void SettingsPage_Click(object sender, RoutedEventArgs e)
        {

            // Navigate to the settings page
            if (PageHandler.mainREF != null) PageHandler.mainREF.ServerFrame.Navigate(PageHandler.WoWSettingsPageREF);
            PageHandler.SetCurrentPage(PageHandler.WoWSettingsPageREF);
        }

        /// <summary>
        /// Runs on each Loaded event, so the notes are fetched again whenever the page is loaded
        /// into the tree.
        /// </summary>
        private async void NewsPage_Loaded(object sender, RoutedEventArgs e)
        {
            string markdown;
            try
            {
                // 1) Wait for CoreWebView2 to initialize
                await webView.EnsureCoreWebView2Async();
                // Transparent background
                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
                // Maps the virtual host name "app" to a local folder, so local files can be loaded
                // in the WebView by that host name.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
              "app",            // pseudo-domain
              ".",              // folder relative to exe
              Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow
            );
                // 2) Download and parse the Markdown
                string markdownUrl = "https://patchnotes.example/README.md";
                // Any failure, a missing WebView2 runtime or a timed-out download included, is
                // written to debug output, and the patch notes are then not shown.
                using var http = new HttpClient();
                markdown = await http.GetStringAsync(markdownUrl);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error loading patch notes: " + ex.Message);
                return;
            }
            // Convert Markdown -> HTML using Markdig
            string htmlBody = Markdig.Markdown.ToHtml(markdown);
            // Wraps the converted HTML in a page with fixed styles. The doubled braces produce
            // literal CSS braces inside this interpolated string, and htmlBody is inserted as-is.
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


            // The Markdown conversion and this navigation run outside the try, so an error here is
            // not caught by the catch above.
            webView.NavigateToString(fullHtml);
        }
    }
}
