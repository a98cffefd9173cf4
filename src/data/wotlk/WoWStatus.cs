/*
 * Holds a server's status text and its online player count for data binding. Each setter raises
 * PropertyChanged only when the value differs from the stored one.
 */
using System.ComponentModel;

namespace DrataZa.data.wotlk
{
    public class WoWStatus : INotifyPropertyChanged
    {
        private string _serverStatus;
        public string status 
        {
            get => _serverStatus;
            set
            {
                if (_serverStatus != value)
                {
                    _serverStatus = value;
                    // The event carries the lowercase property names, so XAML bindings must use
                    // "status" and "players" exactly.
                    OnPropertyChanged(nameof(status));
                }
            }
        }

        private int _onlineCount;

        public int players
        {
            get => _onlineCount;
            set
            {
                if (_onlineCount != value)
                {
                    _onlineCount = value;
                    OnPropertyChanged(nameof(players));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Protected so that derived types can raise notifications for their own properties.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
