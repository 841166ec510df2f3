using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Cs;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        /// <summary>
        /// Builds the wizard page from its XAML, including the authorize button.
        /// </summary>
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }
    }
}
