/*
 * Bindable wizard row pairing a calendar folder with a checked flag; each setter raises
 * PropertyChanged only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) { return; }

                _isChecked = value;

                OnPropertyChanged();
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _outlookCalendarFolder;
            set
            {
                // Reference comparison unless the folder type overloads ==, so assigning the same
                // instance raises no notification.
                if (_outlookCalendarFolder == value) { return; }

                _outlookCalendarFolder = value;

                OnPropertyChanged();
            }
        }

        public OutlookCalendarModelItem()
        {

        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, such as IsChecked.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts with an empty delegate so OnPropertyChanged can invoke it without a null check
        /// when nothing is subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
