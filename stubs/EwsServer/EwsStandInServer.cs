// Stand-in for an Exchange mail server's web services (EWS): listens on 127.0.0.1, refuses any
// login but the one its JSON file names, and answers FindItem on the calendar with the file's
// items that overlap the requested CalendarView.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

public static class EwsStandInServer
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    /// <summary>
    /// EwsServer &lt;port&gt; &lt;mailbox.json&gt;: serves until it is stopped.
    /// </summary>
    public static void Main(string[] args)
    {
        using var listener = Start(int.Parse(args[0]), args[1]);
        Console.WriteLine($"EWS stand-in at http://127.0.0.1:{args[0]}/EWS/Exchange.asmx");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port, string mailboxPath)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context, mailboxPath);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string mailboxPath)
    {
        using var response = context.Response;
        var mailbox = JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(mailboxPath), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var login = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(mailbox.User + ":" + mailbox.Password));
        if (context.Request.Headers["Authorization"] != login)
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic");
            return;
        }

        // Only the CalendarView dates are read. The folder, item shape and traversal are ignored,
        // so the file's items come back for any folder, unlike EWS.
        var view = XDocument.Load(context.Request.InputStream).Descendants(Messages + "CalendarView").Single();
        var from = (DateTimeOffset)view.Attribute("StartDate");
        var to = (DateTimeOffset)view.Attribute("EndDate");
        // Items carry only these few properties and no ChangeKey on the ItemId, whereas EWS
        // returns more for AllProperties.
        var items = mailbox.Items.Where(i => i.Start < to && i.End > from).Select(i => new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", i.Id)),
            new XElement(Types + "Subject", i.Subject),
            new XElement(Types + "Start", i.Start.UtcDateTime),
            new XElement(Types + "End", i.End.UtcDateTime),
            new XElement(Types + "IsAllDayEvent", i.IsAllDay),
            i.Location == null ? null : new XElement(Types + "Location", i.Location),
            i.Categories == null ? null : new XElement(Types + "Categories", i.Categories.Select(c => new XElement(Types + "String", c))))).ToArray();

        var answer = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", true),
                        new XElement(Types + "Items", items)))))));
        response.ContentType = "text/xml; charset=utf-8";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(answer.ToString()));
    }

    private sealed class Mailbox
    {
        public string User { get; set; }
        public string Password { get; set; }
        public List<MailboxItem> Items { get; set; }
    }

    private sealed class MailboxItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Location { get; set; }
        public string[] Categories { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public bool IsAllDay { get; set; }
    }
}
