/*
 * Stand-in for the Exchange web services client: the SOAP envelope of an EWS request (server
 * version, impersonation) and the reading of its answer (faults and error response messages raise
 * ServiceResponseException).
 */
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

internal static class Soap
{
    public static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    public static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

    public static XDocument Envelope(ExchangeVersion version, ImpersonatedUserId impersonation, XElement body) =>
        new(new XElement(S + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", S),
            new XAttribute(XNamespace.Xmlns + "t", T),
            new XAttribute(XNamespace.Xmlns + "m", M),
            new XElement(S + "Header",
                new XElement(T + "RequestServerVersion", new XAttribute("Version", version.ToString())),
                impersonation == null
                    ? null
                    : new XElement(T + "ExchangeImpersonation",
                        new XElement(T + "ConnectingSID", new XElement(T + impersonation.IdType.ToString(), impersonation.Id)))),
            new XElement(S + "Body", body)));

    /// <summary>The response messages of an answer envelope; a fault or an error message throws.</summary>
    public static List<XElement> ResponseMessages(XElement envelope, params string[] tolerated)
    {
        var body = envelope.Element(S + "Body") ?? throw new ServiceResponseException("The answer holds no SOAP body.", "ErrorInvalidResponse");
        if (body.Element(S + "Fault") is { } fault)
        {
            var code = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResponseCode")?.Value
                       ?? (string)fault.Element("faultcode");
            throw new ServiceResponseException((string)fault.Element("faultstring") ?? "SOAP fault", code);
        }
        var messages = body.Elements().Elements(M + "ResponseMessages").Elements().ToList();
        foreach (var message in messages)
        {
            var code = (string)message.Element(M + "ResponseCode");
            if ((string)message.Attribute("ResponseClass") == "Error" && !tolerated.Contains(code))
            {
                throw new ServiceResponseException((string)message.Element(M + "MessageText") ?? code, code);
            }
        }
        return messages;
    }

    /// <summary>
    /// Times are always turned into the machine's local time here. The Exchange client converts
    /// them to the service's TimeZone, which is the local zone only by default.
    /// </summary>
    public static DateTime Date(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime();
}
