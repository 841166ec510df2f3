/*
 * Builds the view, a ViewControl whose content is loaded from its XAML markup by
 * InitializeComponent.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            this.InitializeComponent();
        }
    }
}
