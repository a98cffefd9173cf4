/*
 * Hosts the launcher's main window and keeps one running instance reachable through a tray icon.
 * Closing or minimizing hides the window and shows a notification. The tray menu, a tray double
 * click, or a named event signaled by a second launch bring the window back. The constructor loads
 * config first, then registers the window in PageHandler, shows the news page, and starts
 * OnAppStartOrLoad without awaiting it. A Win32 message hook pins the window to its design size in
 * device pixels, and the drag handlers swallow double clicks so the title bar cannot maximize it.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using DrataZa.data.config;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Resources;
using System.Windows.Threading;

namespace DrataZa
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Win32 style getter and setter; OnSourceInitialized uses them to strip bits from the
        /// window style once the handle exists.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Created in the constructor and disposed only in OnClosing when isExit is set; once the
        /// window is hidden, its menu and double click are the way back.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayIcon;
        /// <summary>
        /// Window_MouseDown sets this when the window sits at or past the top-left screen corner,
        /// and clears it on the same click after putting back originalBounds.
        /// </summary>
        private bool needsRestore = false;
        /// <summary>
        /// Captured once at the end of construction; later moves do not update it.
        /// </summary>
        private Rect originalBounds;
        /// <summary>
        /// Separates a real exit from a close that should only hide to the tray; ExitApp and
        /// Exit_Click set it before closing.
        /// </summary>
        private bool isExit = false;

        /// <summary>
        /// Sequential layout lets Marshal map these structs onto the native data sent with
        /// WM_GETMINMAXINFO, so the field order must match the native struct.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct POINT { public int x; public int y; }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }
        private const int WM_GETMINMAXINFO = 0x0024;

        /// <summary>
        /// GetRandomTrayMessage picks from this pool; an empty list would make its indexer throw.
        /// </summary>
        private readonly List<string> trayMessages = new List<string>
        {
    "Still here... like that one sock you can never find.",
    "I’m not sleeping, just resting my eyes.",
    "Running in the background like a ninja on caffeine.",
    "Just chilling here, waiting for you to come back.",
    "I’m not ignoring you, I’m multitasking.",
    "Still alive and kicking — don’t worry, I’m not a zombie.",
    "Working hard or hardly working? You decide.",
    "I’m in stealth mode — you can’t see me, but I’m here.",
    "Quietly plotting world domination... or maybe just updates.",
    "I’m like a superhero — here when you need me, invisible when you don’t."
};


        public MainWindow()
        {
            InitializeComponent();
            // start a background thread that waits for the named event
            new Thread(() =>
            {
                // The named auto-reset event is shared with Program.Main in a later launch. Each
                // Set releases one WaitOne, then the loop waits again. As a background thread it
                // does not keep the process alive.
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "VALRALIN_LaunchPad_Show");
                while (true)
                {
                    ev.WaitOne();
                    // This runs on the worker thread, so BringFromTray has to marshal the work to
                    // the UI dispatcher.
                    BringFromTray();
                }
            })
            { IsBackground = true }.Start();



            // Must run before the first touch of PageHandler, whose pages read ConfigFileVariables
            // values as they are built.
            ConfigManager.InitializeConfig();

            // Until this is set, BringFromTray's null check makes an early signal do nothing.
            PageHandler.mainREF = this;
            VersionTextBlock.Text = ConfigFileVariables.launchPadVersion;

            setLauncherTheme();
            ServerFrame.Navigate(PageHandler.NewsPageREF);
            PageHandler.CurrentPage = PageHandler.NewsPageREF;
            // Not awaited: the method returns at its first await, so construction continues while
            // the update check runs.
            OnAppStartOrLoad();
            // Caps the window at its design size; together with the WindowProc hook this keeps the
            // size fixed.
            MaxHeight = Height;
            MaxWidth = Width;
            originalBounds = new Rect(Left, Top, Width, Height);


            // 🔹 Settup Tray Icon
            trayIcon = new System.Windows.Forms.NotifyIcon();

            // Load icon from WPF resource
            Uri iconUri = new Uri("pack://application:,,,/data/img/main/valralin.ico", UriKind.Absolute);
            // A null result takes the else branch, which uses the stock application icon and shows
            // a message.
            StreamResourceInfo resourceInfo = Application.GetResourceStream(iconUri);

            if (resourceInfo != null)
            {
                using (Stream iconStream = resourceInfo.Stream)
                {
                    trayIcon.Icon = new System.Drawing.Icon(iconStream);
                    trayIcon.Visible = true;
                }
            }
            else
            {
                // Fallback if resource is missing
                trayIcon.Icon = System.Drawing.SystemIcons.Application;
                trayIcon.Visible = true;
                MessageBox.Show("Could not load tray icon from resources.");
            }


            trayIcon.Visible = true;
            trayIcon.Text = "VALRALIN-LaunchPad";
            // A double click reuses ShowMainWindow, so it restores a minimized state as well as
            // showing the window.
            trayIcon.DoubleClick += (s, args) => ShowMainWindow();

            trayIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            trayIcon.ContextMenuStrip.Items.Add("Open", null, (s, e) => ShowMainWindow());
            // Exit goes through ExitApp, so isExit is true before Close and OnClosing disposes the
            // icon instead of hiding the window.
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, (s, e) => ExitApp());
        }
        /// <summary>
        /// Static so the event thread can call it without a window reference. Invoke blocks that
        /// thread until the UI thread has shown the window.
        /// </summary>
        public static void BringFromTray()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (PageHandler.mainREF != null)
                {
                    PageHandler.mainREF.ShowMainWindow();
                }
            });
        }

        /// <summary>
        /// Returns false instead of throwing when the notification cannot be shown; the callers in
        /// this file ignore the result.
        /// </summary>
        public static bool ShowToast(string title, string message)
        {
            try
            {
                new ToastContentBuilder()
                    .AddText(title)
                    .AddText(message)
                    .Show();
                return true;
            }
            catch
            {
                return false; // fallback will handle
            }
        }
        /// <summary>
        /// Next(Count) yields an index in [0, Count): with ten messages, 0 through 9.
        /// </summary>
        private string GetRandomTrayMessage()
        {
            Random rnd = new Random();
            int index = rnd.Next(trayMessages.Count);
            return trayMessages[index];
        }

        /// <summary>
        /// Unless isExit is set, every close request is cancelled and the window is hidden, so
        /// closing it only sends it to the tray.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!isExit)
            {
                e.Cancel = true; // cancel closing
                Hide();          // hide to tray
                ShowToast("VALRALIN-LaunchPad", GetRandomTrayMessage());
                
            }
            else
            {
                trayIcon.Dispose(); // only dispose when actually exiting
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Minimizing is turned into hiding, so the window leaves the taskbar; ShowMainWindow later
        /// resets the state to Normal.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (WindowState == WindowState.Minimized)
            {
                Hide();
                ShowToast("VALRALIN-LaunchPad", GetRandomTrayMessage());
            }
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized, so the state is reset before
        /// Activate brings it forward.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void ExitApp()
        {
            isExit = true;
            Close();
        }

        /// <summary>
        /// Runs once the window handle exists, which is the earliest point where a message hook and
        /// a style change can be applied.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.AddHook(WindowProc);
            // remove maximize box and resize frame from the window style:
            int style = GetWindowLong(hwnd, -16);
            // Clears only those bits and writes the style back; all other style bits are kept.
            style &= ~0x00050000; SetWindowLong(hwnd, -16, style);
        }

        /// <summary>
        /// Handles only WM_GETMINMAXINFO; every other message passes through with handled left
        /// false.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                // The track sizes are in device pixels, so the DIP size is scaled by the DPI.
                var dpi = VisualTreeHelper.GetDpi(this);
                // Example: a 1000 by 600 DIP window at 150% scaling has DpiScaleX 1.5, giving 1500
                // by 900 pixels. Min and max track sizes both get that value, so dragging an edge
                // cannot resize the window.
                int pixelWidth = (int)Math.Round(this.Width * dpi.DpiScaleX);
                int pixelHeight = (int)Math.Round(this.Height * dpi.DpiScaleY);

                // Lock exact size
                mmi.ptMinTrackSize.x = pixelWidth;
                mmi.ptMinTrackSize.y = pixelHeight;
                mmi.ptMaxTrackSize.x = pixelWidth;
                mmi.ptMaxTrackSize.y = pixelHeight;

                // Writes the edited copy back into the buffer Windows passed in; without this the
                // limits stay only in the managed copy.
                Marshal.StructureToPtr(mmi, lParam, true);
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// A double click is marked handled and ignored. Otherwise a held left button starts
        /// DragMove, which returns when the button is released.
        /// </summary>
        private void DragWindowArea(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) //Stops maximzing from double click
            {
                e.Handled = true;
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
        /// <summary>
        /// Calls DragMove without checking the button state, so it depends on being wired to a
        /// left-button-down event.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                return;
            }

            DragMove();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Example: Left -20 and Top 0 trigger a snap back to originalBounds on this click,
            // while Left 5 does not; a maximized window is never moved here.
            if (Top <= 0 && Left <= 0 && !WindowState.Equals(WindowState.Maximized))
            { needsRestore = true; }

            if (needsRestore)
            {
                Width = originalBounds.Width;
                Height = originalBounds.Height;
                Left = originalBounds.Left;
                Top = originalBounds.Top;
                needsRestore = false;
            }
        }


        /// <summary>
        /// Called without await from the constructor. It compares versions, downloads an update
        /// when needed, then makes sure both install directories exist.
        /// </summary>
        public async void OnAppStartOrLoad()
        {
            bool needsUpdate = false;

            var updateInfo = await LauncherUpdater.CheckForUpdate();

            if (updateInfo != null)
            {
                // System.Version compares parts numerically, so remote 1.2.10 beats local 1.2.9,
                // which a text comparison would get wrong; a malformed string throws here.
                System.Version remoteVersion = new System.Version(updateInfo.Version);
                System.Version localVersion = new System.Version(ConfigFileVariables.launcherVersion);

                needsUpdate = remoteVersion > localVersion;
            }


            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Goes two directory levels above the application base directory.
            string launchLauncherDir = LauncherUpdater.GetAncestorDirectory(baseDir, 2);
            string exePath = System.IO.Path.Combine(launchLauncherDir, "Malevolent MultiLauncher.exe");

            // If the executable exists, it downloads only when the remote version is newer. If it
            // is missing, it downloads whenever update info came back, whatever the version.
            if (File.Exists(exePath))
            {
                if (updateInfo != null && needsUpdate)
                {
                    await LauncherUpdater.DownloadUpdate(updateInfo.UpdateUrl);
                    needsUpdate = false; // finished updating
                }
            }
            else if (!File.Exists(exePath) && updateInfo != null)
            {
                await LauncherUpdater.DownloadUpdate(updateInfo.UpdateUrl);
                needsUpdate = false;
            }

            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(ConfigFileVariables.WoWInstallDirectory))
            {
                Directory.CreateDirectory(ConfigFileVariables.WoWInstallDirectory);
            }
            if (!Directory.Exists(ConfigFileVariables.SWGInstallDirectory))
            {
                Directory.CreateDirectory(ConfigFileVariables.SWGInstallDirectory);
            }
        }

        // ✅ Home button click
        private void NewsPage_Click(object sender, RoutedEventArgs e)
        {

            // Unlike the server buttons, this restores the default background and leaves
            // DataContext and the button borders unchanged.
            ServerFrame.Navigate(PageHandler.NewsPageREF);
            PageHandler.SetCurrentPage(PageHandler.NewsPageREF);

            setLauncherTheme();

        }

        private void WotLKServerPage_Click(object sender, RoutedEventArgs e)
        {
            // Shows the WotLK page, marks WoWButton red and SWGButton black, and takes the page's
            // DataContext for this window's bindings.
            ImageBrush imgBrush = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/wotlk/WoWBG.png")),
                Stretch = Stretch.UniformToFill
            };

            MainBorder.Background = imgBrush;
            ServerFrame.Navigate(PageHandler.WotLKPageREF);
            PageHandler.SetCurrentPage(PageHandler.WotLKPageREF);
            // The result of setButtonText is passed straight into setPlayButton.
            PageHandler.WotLKPageREF.setPlayButton(PageHandler.WotLKPageREF.setButtonText());
            DataContext = PageHandler.WotLKPageREF.DataContext;
            WoWButton.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
            SWGButton.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        }

        /// <summary>
        /// This handler is async so that the page's updateCheck runs after navigation and the
        /// highlight changes, without holding them up.
        /// </summary>
        private async void SWGServerPage_Click(object sender, RoutedEventArgs e)
        {

            ImageBrush imgBrush = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/swg/SWGBG.png")),
                Stretch = Stretch.UniformToFill
            };

            MainBorder.Background = imgBrush;
            ServerFrame.Navigate(PageHandler.SWGPageREF);
            PageHandler.SetCurrentPage(PageHandler.SWGPageREF);
            PageHandler.SWGPageREF.setButtonText();
            SWGButton.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
            WoWButton.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            await PageHandler.SWGPageREF.updateCheck();
        }
        // 🔹 Open Discord invite with default browser
        private void OpenDiscord_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With UseShellExecute set, the shell opens the link with its default handler
                // instead of treating the string as an executable path.
                var psi = new ProcessStartInfo
                {
                    FileName = LauncherClientVariables.discord,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open link: " + ex.Message);
            }
        }

        // 🔹 Open Website with default browser
        private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = LauncherClientVariables.website,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open link: " + ex.Message);
            }
        }
        // Minimize
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized; // this triggers OnStateChanged
        }

        // Maximize
        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }
        // Close: hide to tray
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Saves config before hiding. Unlike OnClosing, this uses a balloon tip with a 1500 ms
            // timeout instead of a toast.
            ConfigManager.SaveConfig();
            Hide();
            trayIcon.BalloonTipTitle = "VALRALIN LaunchPad";
            trayIcon.BalloonTipText = GetRandomTrayMessage();
            trayIcon.ShowBalloonTip(1500);

        }
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // isExit is set before Shutdown so that OnClosing, if it runs, takes the exit branch
            // instead of hiding.
            isExit = true;
            Application.Current.Shutdown();
        }


        /// <summary>
        /// Public so other code can reset the background; the constructor and NewsPage_Click call
        /// it.
        /// </summary>
        public void setLauncherTheme()
        {
            ImageBrush imgBrush = new ImageBrush
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/data/img/main/malevolentBG.png")),
                Stretch = Stretch.UniformToFill
            };

            MainBorder.Background = imgBrush;
        }
    }
}
