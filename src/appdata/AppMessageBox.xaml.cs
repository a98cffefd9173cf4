/*
 * Shows a titled message in a window that closes itself after fifteen seconds or when a button is
 * clicked. The public saidOk flag records how it ended: the default left action and the retry
 * handler set it true, and the timer sets it false. checkIfOk reads it afterwards. A caller may
 * supply the left action through the constructor and store a right action with
 * SetRightButtonAction.
 */
using DrataZa.data.config;
using DrataZa.data.wotlk;
using System.Windows;
using System.Windows.Threading;

namespace DrataZa.appdata
{
    public partial class AppMessageBox : Window
    {
        public bool saidOk = false;

        private readonly DispatcherTimer autoCloseTimer;
        private Action? _leftButtonAction;
        private Action? _rightButtonAction;

        public AppMessageBox(string title, string message, Action? leftButtonAction = null)
        {
            InitializeComponent();

            System_Message.Text = message;
            Title_Message.Text = title;

            autoCloseTimer = new DispatcherTimer();
            // A quarter of a minute is 15 seconds; on that tick the window closes with saidOk
            // false.
            autoCloseTimer.Interval = TimeSpan.FromMinutes(.25);
            autoCloseTimer.Tick += AutoCloseTimer_Tick;
            autoCloseTimer.Start();
            // Without a supplied action, both the Ok and left buttons run DefaultOk, which sets
            // saidOk.
            _leftButtonAction = leftButtonAction ?? DefaultOk;


        }

        public void SetRightButtonAction(Action newAction)
        {
            _rightButtonAction = newAction;

        }

        public async Task<bool> checkIfOk()
        {
            // Returns true only after a one-second wait, so the Ok path is delayed and the false
            // path returns at once.
            if (saidOk)
            {
              
                await Task.Delay(1000);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void DefaultOk()
        {
            saidOk = true;
        }
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _leftButtonAction?.Invoke();

            autoCloseTimer.Stop();
            Close();
        }

        private void Retry_Clicked(object sender, RoutedEventArgs e)
        {
            saidOk = true;

            // Re-runs file verification on whichever game page is current; on any other page the
            // box just closes.
            if (PageHandler.CurrentPage == PageHandler.WotLKPageREF)
            {
                PageHandler.WotLKPageREF.VerifyFiles();
            }

            else if (PageHandler.CurrentPage == PageHandler.SWGPageREF)
            {
                PageHandler.SWGPageREF.VerifyFiles();
            }
            autoCloseTimer.Stop();
            Close();
        }

        private void LeftButton_Click(object sender, RoutedEventArgs e)
        {
            _leftButtonAction?.Invoke();

            autoCloseTimer.Stop();
            Close();
        }

        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            saidOk = false;
            autoCloseTimer.Stop();
            Close();
        }
    }
}
