/*
 * Sends one EWS FindItem request as a SOAP envelope, posts it with a Basic login and turns each
 * CalendarItem element of the reply into a CalendarItemType. The single method runs in a fixed
 * order: build the XML, make the HTTP call, check the status, then map the items. Calls share only
 * the static HttpClient, and the server address is looked up again on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>
    /// Reads the default calendar of a mail server over Exchange Web Services with the user's own
    /// login. The server is the cloud one unless the setting EXCHANGE_EWS_URL names another.
    /// </summary>
    public static class ExchangeCalendarService
    {
        /// <summary>
        /// Used when the environment variable EXCHANGE_EWS_URL is not set.
        /// </summary>
        private const string CloudAddress = "https://outlook.office365.com/EWS/Exchange.asmx";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        /// <summary>
        /// One client serves every call, so connections can be reused. It holds no per-user state,
        /// because the login is set on each request instead.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Both bounds go to UTC in round-trip form, so a local 09:00 at UTC+02:00 is sent as 07:00
        /// with a Z suffix. ToUniversalTime treats a DateTime of Unspecified kind as local. The
        /// call blocks until the whole reply has been read.
        /// </summary>
        public static IEnumerable<CalendarItemType> GetCalendarItems(string user, string password, DateTime from, DateTime to)
        {
            // A calendar view expands recurring meetings into the occurrences inside the range.
            var findItem = new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                new XElement(Messages + "CalendarView",
                    new XAttribute("StartDate", from.ToUniversalTime().ToString("o")),
                    new XAttribute("EndDate", to.ToUniversalTime().ToString("o"))),
                new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar"))));
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", findItem));

            // The address is read from the environment on every call, so a changed variable takes
            // effect on the next request.
            using var request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? CloudAddress)
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            // The Basic credential is the UTF-8 bytes of the user, a colon and the password,
            // Base64-encoded.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            using var response = HttpClient.Send(request);
            // Any status that is not a success, such as 401 for a refused login, throws
            // HttpRequestException here, before the body is parsed.
            response.EnsureSuccessStatusCode();

            // ToArray runs the mapping while the response is still open; the using declaration
            // disposes it when the method returns. A missing Subject, Location or Categories gives
            // null and a missing IsAllDayEvent gives false, but a missing Start or End makes the
            // DateTime cast throw.
            return XDocument.Load(response.Content.ReadAsStream()).Descendants(Types + "CalendarItem")
                .Select(item => new CalendarItemType
                {
                    ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                    Subject = (string)item.Element(Types + "Subject"),
                    Location = (string)item.Element(Types + "Location"),
                    Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                    Start = (DateTime)item.Element(Types + "Start"),
                    End = (DateTime)item.Element(Types + "End"),
                    IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
                })
                .ToArray();
        }
    }
}
