/*
 * Custom entry point that allows only one running instance. A named mutex detects an earlier
 * launch; that instance is asked to show itself through the named event its main window waits on,
 * and this launch exits. If the event cannot be opened, the other process's main window is
 * restored directly. Only the first instance creates and runs the WPF App, and it holds the mutex
 * until Run returns.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace DrataZa
{
    public class Program
    {
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        const int SW_RESTORE = 9;

        [STAThread]
        public static void Main()
        {
            bool createdNew;
            using (var mutex = new Mutex(true, "VALRALIN_LaunchPad_Mutex", out createdNew))
            {
                if (!createdNew)
                {
                    // Try to signal existing instance
                    try
                    {
                        // OpenExisting throws when the event does not exist yet, such as before
                        // the first instance's window is built; the catch then uses the process
                        // fallback.
                        var ev = EventWaitHandle.OpenExisting("VALRALIN_LaunchPad_Show");
                        ev.Set();
                    }
                    catch
                    {
                        // fallback: bring it directly
                        BringExistingInstanceToFront();
                    }
                    return;
                }

                var app = new App();
                app.InitializeComponent();
                app.Run();
            }

        }

        private static void BringExistingInstanceToFront()
        {
            var current = Process.GetCurrentProcess();
            // Matches by process name. The loop stops after the first other process, whether or
            // not that process had a window handle.
            var procs = Process.GetProcessesByName(current.ProcessName);
            foreach (var p in procs)
            {
                if (p.Id == current.Id) continue;
                IntPtr h = p.MainWindowHandle;
                if (h != IntPtr.Zero)
                {
                    // Restores the window from minimized before SetForegroundWindow brings it to
                    // the front.
                    ShowWindowAsync(h, SW_RESTORE);
                    SetForegroundWindow(h);
                }
                break;
            }
        }
    }
}
