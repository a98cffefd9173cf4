/*
 * A WPF page that installs, verifies, patches and launches the Star Wars Galaxies client, and
 * shows patch notes fetched as Markdown. One play button serves every action: setButtonText picks
 * its image from ConfigFileVariables.SWGInstalled, the executable's presence and
 * patchUpdatePending, and setSWGPlayButton draws it in normal, hover or grey form. Each install,
 * verify or patch flow disables the buttons, runs a ManifestManager job, and reports progress by
 * copying fields onto the shared DownloadHandler.ItemREF. When the job ends, the flow asks whether
 * a patch is required, then re-enables the buttons. State is shared through static
 * ConfigFileVariables and PageHandler references, and SWGVerify marks a running job.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig;
using Microsoft.Web.WebView2.Core;
using DrataZa.appdata;
using DrataZa.data.config;
using DrataZa.data.swg;
using DownloadItem = DrataZa.data.wotlk.DownloadItem;


namespace DrataZa.pages.swg
{
    public partial class SWGServerPage : Page
    {
        private SWGPageViewModel _viewModel;
        /// <summary>
        /// Set when ManifestManager reports a patch; setButtonText then returns "swgupdate" and
        /// PlayInstallUpdateClick runs the patch instead of launching.
        /// </summary>
        private bool patchUpdatePending = false;
        // The play button's hover handlers now on it, removed before setSWGPlayButton adds its own
        private System.Windows.Input.MouseEventHandler? playEnter, playLeave;
        /// <summary>
        /// Copied from the config once, when the page is constructed; later changes to
        /// ConfigFileVariables.SWGInstalled don't reach this field.
        /// </summary>
        public bool SWGInstalled = ConfigFileVariables.SWGInstalled;
        public bool SWGDirSet = false;
        /// <summary>
        /// True while a download, verify or patch job runs; updateCheck reads it so that it doesn't
        /// flag a patch in the middle of a job.
        /// </summary>
        public bool SWGVerify = false;

        

        public SWGServerPage()
        {
            InitializeComponent();
            // Give PageHandler a way to navigate via “this.NavigationService.Navigate(...)”
            PageHandler.SWGPageREF = this;
            // Registered before configCheckOnLoad, because that may call enableButtons, which
            // reaches other pages through PageHandler.
            PageHandler.CurrentPage = this;

            // Runs before the view model exists; it touches only config values and the buttons.
            this.configCheckOnLoad();

            _viewModel = new SWGPageViewModel();
            DataContext = _viewModel;


            this.FileSizeTextBlock.Visibility = System.Windows.Visibility.Hidden;

            this.Loaded += NewsPage_Loaded;
            // Not awaited, so the constructor returns while the server status is still loading.
            _viewModel.LoadServerStatusAsync();
        }

        public void configCheckOnLoad()
        {
            if (string.IsNullOrWhiteSpace(ConfigFileVariables.SWGInstallDirectory))
            {
                
                // The buttons keep the state the XAML gave them; the directory is only asked for
                // when an install or verify starts.
                SWGDirSet = false;
                
                
            }
            else
            {
                SWGDirSet = true;
                // Enabling the buttons also draws the play button image that matches the install
                // state.
                this.enableButtons(true);
            }
        }

        public async void VerifyFiles()
        {
            SWGVerify = true;
            // The Progress below is created here on the UI thread, so its callbacks are posted
            // back to that thread, and they can set ItemREF's fields without marshalling.
            this.enableButtons(false);

            // Create progress handler
            var progress = new Progress<DownloadItem>(item =>
            {
                // Update your progress UI here
                DownloadHandler.ItemREF.FileName = item.FileName;
                DownloadHandler.ItemREF.FileSize = item.FileSize;
                DownloadHandler.ItemREF.BytesRemaining = item.BytesRemaining;

            });

            // Run the check and update
            await ManifestManager.CheckAndUpdateFiles(progress, DownloadHandler.ItemREF);

            // Asked only after the file check has finished, so the patch decision sees the files
            // as they now stand.
            bool patchRequired = await ManifestManager.CheckPatchRequired();

            if (patchRequired && ConfigFileVariables.SWGInstalled)
            {
                // Set before the button is redrawn, so that setButtonText can return "swgupdate".
                this.patchUpdatePending = true;
                setSWGPlayButton(setButtonText());
                SWGVerify = false;
                this.enableButtons(true);
                
            }
            else
            {
                SWGVerify = false;
                this.enableButtons(true);
                setSWGPlayButton(setButtonText());
            }
        }

        public void CheckSWGInstallDirectory()
        {
            if (string.IsNullOrWhiteSpace(ConfigFileVariables.SWGInstallDirectory))
            {
                AppMessageBox msgBox = new AppMessageBox("Configuration Required", "SWG install directory is not set. Please select the directory."); 
                msgBox.ShowDialog();
                    
                // Always leaves SWGDirSet true: a cancelled dialog falls back to a default folder.
                SelectSWGDirectory();
                    
                
            }
            else
            {
                SWGDirSet = true;
            }
        }

        private void SelectSWGDirectory()
        {
            // The WinForms dialog is disposed when the using block ends.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select your Star Wars: Galaxies installation directory";
                dialog.ShowNewFolderButton = true;

                var result = dialog.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK &&
                    !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    ConfigFileVariables.SWGInstallDirectory = dialog.SelectedPath;

                    AppMessageBox msgBox = new AppMessageBox("Directory Set", "SWG install directory set to:\n" + ConfigFileVariables.SWGInstallDirectory);
                    msgBox.ShowDialog();
                    SWGDirSet = true;

                    ConfigManager.SaveConfig();
                    // Called for its side effect: it brings ConfigFileVariables.SWGInstalled into
                    // line with whether the executable is in the new folder.
                    setButtonText();

                }
                else
                {
                    AppMessageBox msgBox = new AppMessageBox("No Directory Selected", "No directory selected. Defaulting to local folder.");
                    msgBox.ShowDialog();
                    SWGDirSet = true;

                    // Cancelling, or choosing an empty path, sets the install folder to a
                    // subfolder of the application's base directory.
                    ConfigFileVariables.SWGInstallDirectory = System.IO.Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "SWG-AncientEmpire");
                    ConfigManager.SaveConfig();
                    setButtonText();
                }
            }
            // Saved again after setButtonText, which may have changed
            // ConfigFileVariables.SWGInstalled.
            setSWGPlayButton(setButtonText());
            ConfigManager.SaveConfig();
            
        }
        /// <summary>
        /// Returns the base image name for the play button and rewrites
        /// ConfigFileVariables.SWGInstalled to match whether the executable exists. For example, if
        /// the flag is false and the executable exists, the flag becomes true and "swgplay" is
        /// returned even when a patch is pending. The next call then returns "swgupdate".
        /// </summary>
        public string setButtonText()
        {
            string exePath = System.IO.Path.Combine(
                    ConfigFileVariables.SWGInstallDirectory, "Swg-Ancient-Empire.exe");
            if (!ConfigFileVariables.SWGInstalled)
            {
                if (File.Exists(exePath))
                {
                    ConfigFileVariables.SWGInstalled = true;
                    return "swgplay";
                }
                else
                {
                    ConfigFileVariables.SWGInstalled = false;
                    return "swginstall";
                }
            }
            else if (ConfigFileVariables.SWGInstalled && !File.Exists(exePath))
            {
                // The flag said installed but the executable is gone, so the install state is
                // cleared.
                ConfigFileVariables.SWGInstalled = false;
                return "swginstall";
            }
            else if (ConfigFileVariables.SWGInstalled && File.Exists(exePath) && patchUpdatePending)
            {
                return "swgupdate";
            }
            else if (ConfigFileVariables.SWGInstalled && File.Exists(exePath) && !patchUpdatePending)
            {
                return "swgplay";
            }
            return "swginstall";
        }

        public async void VerifyFiles_Click(object sender, RoutedEventArgs e)
        {
           


            // May show the folder dialog before the check starts.
            this.CheckSWGInstallDirectory();
            this.enableButtons(false);


            // Create progress handler
            var progress = new Progress<DownloadItem>(item =>
            {
                // Update your progress UI here
                DownloadHandler.ItemREF.FileName = item.FileName;
                DownloadHandler.ItemREF.FileSize = item.FileSize;
                DownloadHandler.ItemREF.BytesRemaining = item.BytesRemaining;

            });

            // Run the check and update
            await ManifestManager.CheckAndUpdateFiles(progress, DownloadHandler.ItemREF);

            bool patchRequired = await ManifestManager.CheckPatchRequired();

            // The live config flag, so a game installed during this session is patched too.
            if (patchRequired && ConfigFileVariables.SWGInstalled)
            {
                this.patchUpdatePending = true;
                // enableButtons redraws the play button, and because patchUpdatePending is already
                // set, it shows the update image.
                this.enableButtons(true);
                
            }
            else
            {
                this.enableButtons(true);
                // Only the install flag changes here; enableButtons just above has already redrawn
                // the button.
                this.setButtonText();
            }

        }


        /// <summary>
        /// Asks ManifestManager whether a patch is needed and stores the answer in
        /// patchUpdatePending. While SWGVerify is true, the flag is cleared rather than set, so a
        /// running job's own patch check decides.
        /// </summary>
        public async Task updateCheck()
        {

            bool patchRequired = await ManifestManager.CheckPatchRequired();

            if (patchRequired && ConfigFileVariables.SWGInstalled && !this.SWGVerify)
            {
                this.patchUpdatePending = true;
                this.enableButtons(true);
                // Forces the update image, whatever setButtonText picked inside enableButtons.
                this.setSWGPlayButton("swgupdate");
            }
            else
            {
                this.patchUpdatePending = false;
            }
            

        }


        /// <summary>
        /// Downloads or repairs the game files through the same manifest check that verify uses.
        /// Because this method is async void, a caller continues at its first await, after the
        /// buttons are already disabled.
        /// </summary>
        public async void StartDownload()
        {
            this.SWGVerify = true;
            this.enableButtons(false);

            // Create progress handler
            var progress = new Progress<DownloadItem>(item =>
            {
                // Update your progress UI here
                DownloadHandler.ItemREF.FileName = item.FileName;
                DownloadHandler.ItemREF.FileSize = item.FileSize;
                DownloadHandler.ItemREF.BytesRemaining = item.BytesRemaining;

            });

            // Run the check and update
            await ManifestManager.CheckAndUpdateFiles(progress, DownloadHandler.ItemREF);

            bool patchRequired = await ManifestManager.CheckPatchRequired();

            // Unlike VerifyFiles, this check doesn't require the install flag, so a fresh install
            // that needs a patch gets the update button straight away.
            if (patchRequired)
            {
                patchUpdatePending = true;
                this.SWGVerify = false;
                this.enableButtons(true);
                
            }
            else
            {
                this.SWGVerify = false;
                this.enableButtons(true);
                // Redrawn once the job is done, because setButtonText now finds the executable the
                // download has just written.
                setSWGPlayButton(setButtonText());

            }
        }


        public async void PlayInstallUpdateClick(object sender, RoutedEventArgs e)
        {
            // Refreshes patchUpdatePending before the branch below reads it.
            await this.updateCheck();
            this.setSWGPlayButton(setButtonText());
            string exePath = System.IO.Path.Combine(
                ConfigFileVariables.SWGInstallDirectory, "SWG-Ancient-Empire.exe"
            );

            // Patch first, then launch, then install. When SWGDirSet is false, only the install
            // branch runs, and it asks for the directory first.
            if (this.patchUpdatePending && this.SWGDirSet && ConfigFileVariables.SWGInstalled)
            {
                // Download and apply patch
                StartPatchUpdate();
                // StartPatchUpdate checks patchUpdatePending before its first await, so clearing
                // the flag here doesn't cancel the patch that has already started.
                this.patchUpdatePending = false;
            }
            else if (this.SWGDirSet && ConfigFileVariables.SWGInstalled)
            {
                if (File.Exists(exePath))
                {
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = exePath,
                            UseShellExecute = true,
                            WorkingDirectory = System.IO.Path.GetDirectoryName(exePath)
                        },
                        EnableRaisingEvents = true    // So we get notified when it exits
                    };
                    // Process.Exited is raised on a thread-pool thread, so the button update must
                    // be marshalled to the UI dispatcher. The process is released once it exits.
                    process.Exited += (s, a) =>
                    {
                        // Restores the buttons and redraws the play button once the game exits.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            enableButtons(true);
                        });
                        process.Dispose();
                    };

                    try
                    {
                        process.Start();
                    }
                    catch (Exception ex)
                    {
                        // show an error
                        AppMessageBox msgBox = new AppMessageBox("Launch Error", "Failed to launch game.\n\n" + ex.Message);
                        msgBox.ShowDialog();
                        
                    }
                }
                else
                {
                    AppMessageBox msgBox = new AppMessageBox("Error", "Game executable not found!");
                    msgBox.ShowDialog();
                    // Marks the game as missing, so the next click takes the install branch.
                    ConfigFileVariables.SWGInstalled = false;
                    this.setSWGPlayButton(this.setButtonText());
                    
                }
                
                


            }
            else if (ConfigFileVariables.SWGInstalled == false)
            {
                // download and install
                CheckSWGInstallDirectory();
                // Not awaited: the buttons are disabled and the download is started before this
                // method continues.
                StartDownload();
                // The buttons are disabled by now, so this draws the grey image.
                this.setSWGPlayButton(this.setButtonText());

            }



            
        }


        public void changeDirectoryClick(object sender, RoutedEventArgs e) 
        {
            // Picking a folder also saves the config and redraws the play button for that folder.
            this.SelectSWGDirectory();
        }

        /// <summary>
        /// Applies a pending patch through ManifestManager.RunPatchUpdate and then marks the game
        /// as installed. When nothing is pending, it returns without touching the buttons.
        /// </summary>
        public async void StartPatchUpdate()
        {
            this.SWGVerify = true;
            if (this.patchUpdatePending)
            {
                this.enableButtons(false);
                // Create progress handler
                var progress = new Progress<DownloadItem>(item =>
                {
                    // Update your progress UI here
                    DownloadHandler.ItemREF.FileName = item.FileName;
                    DownloadHandler.ItemREF.FileSize = item.FileSize;
                    DownloadHandler.ItemREF.BytesRemaining = item.BytesRemaining;

                });

                // Run the check and update
                await ManifestManager.RunPatchUpdate(progress, DownloadHandler.ItemREF);
                this.SWGVerify = false;
                this.enableButtons(true);
                // A finished patch counts as a full install, and this is saved so the next start
                // sees it.
                ConfigFileVariables.SWGInstalled = true;
                ConfigManager.SaveConfig();
                // The caller has cleared patchUpdatePending by now, so this normally shows the
                // play image.
                setSWGPlayButton(setButtonText());
            }
            else
            {
                return;
            }
        }


        /// <summary>
        /// Enables or disables the play button, together with the settings page's buttons when that
        /// page exists.
        /// </summary>
        public void enableButtons(bool enable)
        {
            // IsEnabled is set before the redraw, because setSWGPlayButton picks the normal or
            // grey image from it.
            this.PlayInstallUpdate.IsEnabled = enable;
            this.setSWGPlayButton(this.setButtonText());

            if(PageHandler.SWGSettingsPageREF != null)
            {
                PageHandler.SWGSettingsPageREF.VerifyFilesButton.IsEnabled = enable;
                PageHandler.SWGSettingsPageREF.ChangeDirectoryButton.IsEnabled = enable;
                // Fixed image names are passed whatever the state is; the settings page's setters
                // decide how they look.
                PageHandler.SWGSettingsPageREF.setVerifyFilesButton("swgverify");
                PageHandler.SWGSettingsPageREF.setChangeDirectoryButton("swgdirectory");
            }
        }

        /// <summary>
        /// Draws the play button from image files named after imageName under /data/img/swg/. For
        /// example, "swgupdate" on an enabled button uses swgupdate.png and swgupdate-hover.png,
        /// and a disabled button uses swgupdate-grey.png for both states.
        /// </summary>
        public void setSWGPlayButton(string imageName)
        {
            try
            {
                // The previous hover handlers are removed first, so repeated calls don't stack
                // handlers that would restore an older image.
                this.PlayInstallUpdate.MouseEnter -= playEnter;
                this.PlayInstallUpdate.MouseLeave -= playLeave;
                if (this.PlayInstallUpdate.IsEnabled) 
                { 
                    // Create and store the original brush
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/swg/" + imageName + ".png")),
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    PlayInstallUpdate.Background = brush;

                    // Create and store the hover brush
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/swg/" + imageName + "-hover.png")),
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    // Add mouse enter/leave handlers
                    this.PlayInstallUpdate.MouseEnter += playEnter = (s, e) => this.PlayInstallUpdate.Background = hoverBrush;
                    // The lambdas are stored in the fields, so that the next call can remove
                    // exactly these handlers.
                    this.PlayInstallUpdate.MouseLeave += playLeave = (s, e) => this.PlayInstallUpdate.Background = brush;
                }

                else
                {
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/swg/" + imageName + "-grey.png")),
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    PlayInstallUpdate.Background = brush;

                    // Create and store the hover brush
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/swg/" + imageName + "-grey.png")),
                        Stretch = Stretch.Fill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    // Add mouse enter/leave handlers
                    this.PlayInstallUpdate.MouseEnter += playEnter = (s, e) => this.PlayInstallUpdate.Background = hoverBrush;
                    this.PlayInstallUpdate.MouseLeave += playLeave = (s, e) => this.PlayInstallUpdate.Background = brush;
                }
            }
            catch (Exception ex)
            {
                // A failure while loading an image leaves the button as it was at that point, and
                // the handlers removed above are not restored.
                Debug.WriteLine("Error setting SWG play button image: " + ex.Message);
            }
            
        }
        public void SettingsPage_Click(object sender, RoutedEventArgs e)
        {
            // Navigation happens only when the main window is registered, but the settings page is
            // recorded as current either way.
            if (PageHandler.mainREF != null)
                PageHandler.mainREF.ServerFrame.Navigate(PageHandler.SWGSettingsPageREF); 
            PageHandler.SetCurrentPage(
                PageHandler.SWGSettingsPageREF
            );
        }

        /// <summary>
        /// Loaded can be raised again whenever the page re-enters the visual tree, so the patch
        /// check and the notes reload each time.
        /// </summary>
        private async void NewsPage_Loaded(object sender, RoutedEventArgs e)
        {
           // Runs before the WebView2 work, so a failure in the notes cannot skip the patch check.
           await this.updateCheck();

            string markdown;
            try
            {
                // Initialize WebView2
                await webView.EnsureCoreWebView2Async();
                // Together with the transparent CSS body below, this lets the page background show
                // behind the semi-opaque notes panel.
                webView.DefaultBackgroundColor = System.Drawing.Color.Transparent;



                // Maps the host "app" to the current working directory, so that content in the
                // WebView can refer to local files through that name.
                webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "app", ".", CoreWebView2HostResourceAccessKind.Allow
                );

                // URL of the README markdown
                string markdownUrl = "https://patchnotes.example/SWG-Patch-notes/main/README.md";

                // Download markdown; any failure, a missing WebView2 runtime or a timed-out download
                // included, is written to debug output and the notes are not shown.
                using HttpClient http = new HttpClient();
                // The whole README is downloaded as one string; Markdig then converts it to HTML,
                // which is wrapped in a styled page where doubled braces stand for literal CSS
                // braces.
                markdown = await http.GetStringAsync(markdownUrl);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error loading patch notes: " + ex.Message);
                return;
            }

            // Convert Markdown to HTML using Markdig
            string htmlBody = Markdown.ToHtml(markdown);

            // Wrap HTML in some basic page structure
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




            // Load it into the WebView2
            webView.NavigateToString(fullHtml);
            
        }
    }
}
