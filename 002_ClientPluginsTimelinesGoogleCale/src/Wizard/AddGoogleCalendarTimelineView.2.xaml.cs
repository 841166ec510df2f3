using ClientPlugins.Timelines.GoogleCalendar;
using ManicTime.GoogleCalendar;
using System.Security.Policy;
using System.Windows.Controls;
using System.Xml.XPath;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddGoogleCalendarTimelineView.xaml
    /// </summary>
    public partial class AddGoogleCalendarTimelineView : Page
    {
        #region Constructors
        /// <summary>
        /// Code-behind for the wizard page; its data and behaviour come from
        /// AddGoogleCalendarTimelineViewModel.
        /// </summary>
        public AddGoogleCalendarTimelineView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
