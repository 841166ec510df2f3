using System.Windows;
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Cs;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : ViewControl
    {
        #region Constructors
        /// <summary>
        /// Code-behind for the wizard page; its data and behaviour come from
        /// AddGoogleCalendarTimelineViewModel.
        /// Builds the wizard page from its XAML, including the authorize button.
        /// </summary>
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
