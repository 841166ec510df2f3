// Stand-in for the generated Exchange Web Services types (not served): the calendar item fields
// that the Exchange plug-in reads.
namespace Exchange365WS
{
    public class CalendarItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }
}
