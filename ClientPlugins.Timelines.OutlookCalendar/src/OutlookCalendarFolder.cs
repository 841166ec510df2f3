namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// A calendar folder of the mail client: its backslash-joined name path and its entry id.
    /// </summary>
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }

        public string Id { get; set; }
    }
}
