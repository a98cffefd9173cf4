using System.Windows;

namespace DrataZa
{
    /// <summary>
    /// Program.Main creates this and calls Run; StartupUri in App.xaml then shows MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
