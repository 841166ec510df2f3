/*
 * A calendar entry whose IsChecked changes are announced through PropertyChanged, so a bound check
 * box and the list stay in step.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ClientPlugins.Timelines.GoogleCalendar.Entities
{
    /// <summary>
    /// One calendar of the account, as the wizard lists it for checking.
    /// </summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value again raises no event.
                if (_isChecked == value) { return; }

                _isChecked = value;

                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The empty delegate keeps PropertyChanged from being null, so OnPropertyChanged can raise
        /// it without a check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
