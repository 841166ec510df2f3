/*
 * Code-behind of a wizard page view that derives from ViewControl and only builds its content from
 * the markup, adding no logic or state of its own.
 */
using System.Windows.Controls;
using System.Windows;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        #region Public members

        /// <summary>
        /// The only constructor takes no arguments, so creating the view needs nothing beyond the
        /// class itself.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            // Loads the XAML content; without it the view stays empty.
            this.InitializeComponent();
        }

        #endregion
    }
}
