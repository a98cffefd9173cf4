/*
 * Runs the SWG settings page. It shows the configured install directory and lets the user change
 * it through a folder dialog, then saves it to config. It also sets image backgrounds with hover
 * swaps on two buttons, starts file verification on the SWG page, and launches the client setup
 * program from the install folder. Most actions reach other pages through static PageHandler
 * references. After a directory change or a verify, the handlers refresh the SWG page's play
 * button.
 */
using DrataZa.appdata;
using DrataZa.data.config;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrataZa.pages.swg
{
    /// <summary>
    /// Interaction logic for SWGSettingsPage.xaml
    /// </summary>
    public partial class SWGSettingsPage : Page
    {
        /// <summary>
        /// Created in the constructor and used as the page's DataContext, so bindings in the page
        /// resolve against it.
        /// </summary>
        private SWGPageViewModel _viewModel;
        // The hover handlers now on each button, removed before the next image set adds its own
        private System.Windows.Input.MouseEventHandler? verifyEnter, verifyLeave, directoryEnter, directoryLeave;
        public SWGSettingsPage()
        {
            // InitializeComponent must run first, because onLoad writes to directoryText, which
            // exists only after the XAML is loaded.
            InitializeComponent();
            onLoad();
            _viewModel = new SWGPageViewModel();
            DataContext = _viewModel;
            // The call is not awaited, so the constructor finishes before the server status has
            // arrived.
            _viewModel.LoadServerStatusAsync();
            // Registers this page instance as the current one as soon as it is built, whether or
            // not it has been navigated to.
            PageHandler.CurrentPage = this;
        }

        /// <summary>
        /// Copies the configured directory into the text box once. Later changes reach the box only
        /// through changeDirectoryClick, which sets it again.
        /// </summary>
        public void onLoad()
        {
            directoryText.Text = ConfigFileVariables.SWGInstallDirectory;
        }

        #region Button Images
        /// <summary>
        /// imageName is a base file name under data/img/swg. For "verify", an enabled button uses
        /// verify.png with verify-hover.png on hover, and a disabled button uses verify-grey.png
        /// for both. The choice is made from IsEnabled at the time of the call, so later enable
        /// changes keep the old image until this runs again.
        /// </summary>
        public void setVerifyFilesButton(string imageName)
        {
            // If building a brush throws, the old hover handlers have already been removed, and
            // only the steps before the failure take effect. The error goes to debug output only.
            try
            {
                // Removing the previous pair first keeps handlers from piling up across calls. On
                // the first call the fields are null, and removing null does nothing.
                VerifyFilesButton.MouseEnter -= verifyEnter;
                VerifyFilesButton.MouseLeave -= verifyLeave;
                if (VerifyFilesButton.IsEnabled == true)
                {
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    VerifyFilesButton.Background = brush;

                    // add image-swap on hover:
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-hover.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    // The assignment inside += stores this exact delegate in the field, so the
                    // next call can remove the same instance.
                    VerifyFilesButton.MouseEnter += verifyEnter = (s, e) => VerifyFilesButton.Background = hoverBrush;
                    VerifyFilesButton.MouseLeave += verifyLeave = (s, e) => VerifyFilesButton.Background = brush;
                }
                else
                {
                    // If the button is disabled, set the background to a greyed-out image
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-grey.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    // In the disabled case both brushes load the same grey image, so hovering
                    // changes nothing visible.
                    VerifyFilesButton.Background = brush;

                    // add image-swap on hover:
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-grey.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    VerifyFilesButton.MouseEnter += verifyEnter = (s, e) => VerifyFilesButton.Background = hoverBrush;
                    VerifyFilesButton.MouseLeave += verifyLeave = (s, e) => VerifyFilesButton.Background = brush;

                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Error setting SWG VerifyFiles button image: " + ex.Message);
            }
        }

        /// <summary>
        /// Works the same way as setVerifyFilesButton, but for ChangeDirectoryButton, with its own
        /// pair of stored handlers. A disabled button gets the grey image for both normal and hover
        /// states.
        /// </summary>
        public void setChangeDirectoryButton(string imageName)
        {
            try
            {
                ChangeDirectoryButton.MouseEnter -= directoryEnter;
                ChangeDirectoryButton.MouseLeave -= directoryLeave;
                if (ChangeDirectoryButton.IsEnabled == true)
                {
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };

                    ChangeDirectoryButton.Background = brush;

                    // add image-swap on hover:
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-hover.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    ChangeDirectoryButton.MouseEnter += directoryEnter = (s, e) => ChangeDirectoryButton.Background = hoverBrush;
                    ChangeDirectoryButton.MouseLeave += directoryLeave = (s, e) => ChangeDirectoryButton.Background = brush;
                }
                else
                {
                    // If the button is disabled, set the background to a greyed-out image
                    var brush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-grey.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    ChangeDirectoryButton.Background = brush;

                    // add image-swap on hover:
                    var hoverBrush = new ImageBrush
                    {
                        ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/swg/{imageName}-grey.png")),
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    ChangeDirectoryButton.MouseEnter += directoryEnter = (s, e) => ChangeDirectoryButton.Background = hoverBrush;
                    ChangeDirectoryButton.MouseLeave += directoryLeave = (s, e) => ChangeDirectoryButton.Background = brush;
                }
            }
            catch (Exception ex) {
                System.Diagnostics.Debug.WriteLine("Error setting SWG VerifyFiles button image: " + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Disables the SWG page's buttons before the null check, so they stay disabled even if
        /// mainREF is null and nothing else runs. Otherwise the frame shows the SWG page and the
        /// play button text is refreshed before verification starts.
        /// </summary>
        public void VerifyFiles_Click(object sender, RoutedEventArgs e)
        {
            PageHandler.SWGPageREF.enableButtons(false);
            if (PageHandler.mainREF == null) return;
            PageHandler.mainREF.ServerFrame.Navigate(PageHandler.SWGPageREF);
            PageHandler.SetCurrentPage(PageHandler.SWGPageREF);
            PageHandler.SWGPageREF.setSWGPlayButton(PageHandler.SWGPageREF.setButtonText());
            // Verify SWG files in the install directory
            PageHandler.SWGPageREF.VerifyFiles();
        }

        /// <summary>
        /// Any dialog result other than OK, cancel included, falls back to a SWG-AncientEmpire
        /// folder under the application base directory. With a base of C:\Launcher\, the fallback
        /// is C:\Launcher\SWG-AncientEmpire. Both branches mark SWGDirSet as true.
        /// </summary>
        public void changeDirectoryClick(object sender, RoutedEventArgs e)
        {
            // The using statement disposes the WinForms dialog when the method ends.
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select your SWG: Ancient Empire installation directory",
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Save the selected path
                ConfigFileVariables.SWGInstallDirectory = dialog.SelectedPath;
                AppMessageBox msg = new AppMessageBox("Directory Saved", $"SWG install directory set to:\n{ConfigFileVariables.SWGInstallDirectory}");
                // ShowDialog blocks until the user closes the message, so the flag, the save and
                // the text update happen only after that.
                msg.ShowDialog();
                PageHandler.SWGPageREF.SWGDirSet = true;
                ConfigManager.SaveConfig();
                directoryText.Text = ConfigFileVariables.SWGInstallDirectory;
                PageHandler.SWGPageREF.setSWGPlayButton(PageHandler.SWGPageREF.setButtonText());
            }
            else
            {
                AppMessageBox msg = new AppMessageBox("Warning", $"No directory selected. Defaulting to local folder.");
                msg.ShowDialog();
                PageHandler.SWGPageREF.SWGDirSet = true;
                ConfigFileVariables.SWGInstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SWG-AncientEmpire");
                ConfigManager.SaveConfig();
                directoryText.Text = ConfigFileVariables.SWGInstallDirectory;
                PageHandler.SWGPageREF.setSWGPlayButton(PageHandler.SWGPageREF.setButtonText());
            }
            // These two lines run after either branch and repeat the refresh and save that the
            // branch already did.
            PageHandler.SWGPageREF.setSWGPlayButton(PageHandler.SWGPageREF.setButtonText());
            ConfigManager.SaveConfig();
        }

        /// <summary>
        /// Returns the main frame to the SWG page and refreshes its play button. It does nothing if
        /// mainREF is null.
        /// </summary>
        private void NewsPage_Click(object sender, RoutedEventArgs e)
        {
            if (PageHandler.mainREF == null) return;
            PageHandler.mainREF.ServerFrame.Navigate(PageHandler.SWGPageREF);
            PageHandler.SetCurrentPage(PageHandler.SWGPageREF);
            PageHandler.SWGPageREF.setSWGPlayButton(PageHandler.SWGPageREF.setButtonText());
        }

        /// <summary>
        /// If SWGInstallDirectory is empty, Path.Combine yields only the file name. File.Exists
        /// then checks that name relative to the process's working directory.
        /// </summary>
        private void OpenClientSettings_Click(object sender, RoutedEventArgs e)
        {
            // Path to the EXE in the game folder
            string exePath = Path.Combine(ConfigFileVariables.SWGInstallDirectory, "SwgClientSetup_r.exe");

            // Verify it exists
            if (File.Exists(exePath))
            {
                // Prepare the ProcessStartInfo
                using Process launcherProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        UseShellExecute = true,
                        // Important: So the EXE can find any DLLs or relative resources in that folder
                        WorkingDirectory = Path.GetDirectoryName(exePath)
                    },
                    EnableRaisingEvents = true
                };

                try
                {
                    // The using block disposes the Process object at the end of the method. This
                    // releases the handle but leaves the started program running.
                    launcherProcess.Start();
                }
                catch (Exception ex)
                {
                    // Start failures, such as a blocked or invalid executable, are shown to the
                    // user instead of being thrown out of the click handler.
                    AppMessageBox mbox = new AppMessageBox("Launch Error", $"Failed to launch Client Settings.\n\n{ex.Message}");
                    mbox.ShowDialog();
                }
            }
            else
            {
                // Otherwise, show an error
                AppMessageBox mbox = new AppMessageBox("Launch Error", "Failed to launch Client Settings.\n\n Application not found.");
                // Shown when the setup program is not found in the configured install directory.
                mbox.ShowDialog();
            }
        }
    }
}
