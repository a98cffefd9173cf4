using DrataZa.appdata;
using DrataZa.data.config;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DrataZa.pages.wotlk
{
    /// <summary>
    /// Interaction logic for WoWSettingsPage.xaml
    /// </summary>
    public partial class WoWSettingsPage : Page
    {
        // The hover handlers now on each button, removed before the next image set adds its own
        private readonly Dictionary<Button, (MouseEventHandler enter, MouseEventHandler leave)> hoverHandlers = new();

        public WoWSettingsPage()
        {
            InitializeComponent();
            onLoad();
        }

        public void onLoad()
        {
            directoryText.Text = ConfigFileVariables.WoWInstallDirectory;
        }

        #region Button Images
        /// <summary>
        /// image and hoverImage are base file names under data/img/wotlk. An enabled button uses
        /// "{image}.png" with "{hoverImage}.png" on hover, and a disabled button uses
        /// "{image}-grey.png" for both. IsEnabled must already be set, since it picks the set.
        /// </summary>
        public void setVerifyFilesButton(string image, string hoverImage)
        {
            setButtonImages(VerifyFilesButton, image, hoverImage);
        }

        public void setChangeDirectoryButton(string image, string hoverImage)
        {
            setButtonImages(ChangeDirectoryButton, image, hoverImage);
        }

        private void setButtonImages(Button button, string image, string hoverImage)
        {
            try
            {
                if (hoverHandlers.TryGetValue(button, out var old))
                {
                    button.MouseEnter -= old.enter;
                    button.MouseLeave -= old.leave;
                }
                string normal = button.IsEnabled ? image : image + "-grey";
                string hover = button.IsEnabled ? hoverImage : image + "-grey";

                var brush = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{normal}.png")),
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };
                button.Background = brush;

                // add image-swap on hover:
                var hoverBrush = new ImageBrush
                {
                    ImageSource = new BitmapImage(new Uri($"pack://application:,,,/data/img/wotlk/{hover}.png")),
                    Stretch = Stretch.UniformToFill,
                    AlignmentX = AlignmentX.Center,
                    AlignmentY = AlignmentY.Center
                };
                hoverHandlers[button] = ((s, e) => button.Background = hoverBrush, (s, e) => button.Background = brush);
                button.MouseEnter += hoverHandlers[button].enter;
                button.MouseLeave += hoverHandlers[button].leave;
            }
            catch (Exception ex)
            {
                // A missing image resource is only logged, and the previous background stays.
                System.Diagnostics.Debug.WriteLine("Error setting WoW " + button.Name + " button image: " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// The WotLK page buttons are disabled first, then that page is shown and its play button
        /// refreshed, and only then does verification start.
        /// </summary>
        public void VerifyFiles_Click(object sender, RoutedEventArgs e)
        {
            PageHandler.WotLKPageREF.enableButtons(false);
            if (PageHandler.mainREF == null) return;
            PageHandler.mainREF.ServerFrame.Navigate(PageHandler.WotLKPageREF);
            PageHandler.SetCurrentPage(PageHandler.WotLKPageREF);
            PageHandler.WotLKPageREF.setPlayButton(PageHandler.WotLKPageREF.setButtonText());
            // Verify WoW files in the install directory
            PageHandler.WotLKPageREF.VerifyFiles();
        }

        /// <summary>
        /// Cancelling falls back to BaseDirectory plus "Wrath-of-Vexgate". Both outcomes mark the
        /// directory as set and save the config.
        /// </summary>
        public void changeDirectoryClick(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select your Wrath-of-Vexgate installation directory",
                ShowNewFolderButton = true
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ConfigFileVariables.WoWInstallDirectory = dialog.SelectedPath;
                AppMessageBox msg = new AppMessageBox("Directory Saved", $"WoW install directory set to:\n{ConfigFileVariables.WoWInstallDirectory}");
                msg.ShowDialog();
            }
            else
            {
                AppMessageBox msg = new AppMessageBox("Warning", "No directory selected. Defaulting to local folder.");
                msg.ShowDialog();
                ConfigFileVariables.WoWInstallDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wrath-of-Vexgate");
            }
            PageHandler.WotLKPageREF.WoWDirSet = true;
            ConfigManager.SaveConfig();
            directoryText.Text = ConfigFileVariables.WoWInstallDirectory;
            PageHandler.WotLKPageREF.setPlayButton(PageHandler.WotLKPageREF.setButtonText());
        }

        /// <summary>
        /// The XAML wires the Back button to this handler. It returns to the WotLK page and
        /// refreshes the play button.
        /// </summary>
        private void NewsPage_Click(object sender, RoutedEventArgs e)
        {
            if (PageHandler.mainREF == null) return;
            PageHandler.mainREF.ServerFrame.Navigate(PageHandler.WotLKPageREF);
            PageHandler.SetCurrentPage(PageHandler.WotLKPageREF);
            PageHandler.WotLKPageREF.setPlayButton(PageHandler.WotLKPageREF.setButtonText());
        }
    }
}
