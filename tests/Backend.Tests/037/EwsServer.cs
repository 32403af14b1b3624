/*
 * Stands in for a mail server's SOAP web-service endpoint over raw TCP, on a loopback port chosen
 * by the OS. AcceptAsync hands each connection to ServeAsync, which serves requests in a loop:
 * ReadHeadAsync reads the header block, the body is read to its Content-Length, and then the Basic
 * credentials are checked. Requests with the expected header are parsed and stored in Requests,
 * under a lock shared with Operations. Each is answered by the test's function, which receives the
 * first element of the SOAP body; a null answer becomes a 500 SOAP fault. Envelope, Success and
 * Contact build the XML that tests return, and Dispose cancels the accept loop and stops the
 * listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Backend.Tests.Part037;

/// <summary>
/// Plays a mail server's EWS endpoint on 127.0.0.1: asks for Basic credentials, records each SOAP
/// request and answers it with the body the test gives for the operation (the first element of the
/// SOAP body); an operation without an answer gets a SOAP fault.
/// </summary>
internal sealed class EwsServer : IDisposable
{
    /// <summary>
    /// The SOAP 1.1 envelope namespace and the EWS types and messages namespaces, used both to read
    /// requests and to build answers.
    /// </summary>
    public static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    public static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<XElement, XElement> _answer;

    public EwsServer(Func<XElement, XElement> answer, string user = "svc", string password = "secret")
    {
        _answer = answer;
        // The exact header value a client must send: Basic plus the base64 of user:password in
        // UTF-8, with svc and secret as defaults.
        ExpectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        _listener.Start();
        // Port 0 lets the OS choose; the real port is read back from the started listener.
        Url = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/owa";
        _ = AcceptAsync();
    }

    /// <summary>The OWA address as the settings hold it (CDM_EX_URL).</summary>
    public string Url { get; }

    /// <summary>
    /// The web-service address, derived from Url by swapping the /owa path for the exchange.asmx
    /// path.
    /// </summary>
    public string EwsUrl => Url.Replace("/owa", "/ews/exchange.asmx");

    public string ExpectedAuthorization { get; }

    /// <summary>The SOAP envelopes received with valid credentials, in order.</summary>
    public List<XElement> Requests { get; } = [];

    /// <summary>
    /// Takes the first child of each recorded body, whose local name is the operation, and keeps
    /// those that have the given name.
    /// </summary>
    public List<XElement> Operations(string name)
    {
        lock (Requests)
            return Requests.Select(r => r.Element(S + "Body").Elements().First()).Where(o => o.Name.LocalName == name).ToList();
    }

    /// <summary>
    /// Declares the s, t and m prefixes on the root so that nested elements serialize with those
    /// short prefixes.
    /// </summary>
    public static XElement Envelope(params object[] body) =>
        new(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "t", T), new XAttribute(XNamespace.Xmlns + "m", M),
            new XElement(S + "Body", body));

    /// <summary>A successful answer of an operation: Response/ResponseMessages/ResponseMessage with the given content.</summary>
    public static XElement Success(string operation, params object[] content) =>
        new(M + (operation + "Response"),
            new XElement(M + "ResponseMessages",
                new XElement(M + (operation + "ResponseMessage"), new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError"), content)));

    /// <summary>
    /// A null name part adds nothing, because XElement skips null content; PhoneNumbers is always
    /// written, and is empty when no phones are given.
    /// </summary>
    public static XElement Contact(string id, string given, string surname, string company = null, params (string Key, string Number)[] phones) =>
        new(T + "Contact",
            new XElement(T + "ItemId", new XAttribute("Id", id), new XAttribute("ChangeKey", "ck")),
            given == null ? null : new XElement(T + "GivenName", given),
            surname == null ? null : new XElement(T + "Surname", surname),
            company == null ? null : new XElement(T + "CompanyName", company),
            new XElement(T + "PhoneNumbers", phones.Select(p => new XElement(T + "Entry", new XAttribute("Key", p.Key), p.Number))));

    private async Task AcceptAsync()
    {
        // Cancelling the token or stopping the listener makes the accept throw, which ends this
        // loop.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }
            // Not awaited, so several connections are served at the same time.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            // Keeps serving requests on one connection until ReadHeadAsync reports that the peer
            // closed it.
            while (true)
            {
                var head = await ReadHeadAsync(stream);
                if (head == null)
                    return;
                var lines = head.Split("\r\n");
                // Header names are lowercased and split at the first colon only, so values that
                // contain colons stay whole.
                var headers = lines.Skip(1).Where(l => l.Contains(':'))
                    .ToDictionary(l => l[..l.IndexOf(':')].Trim().ToLowerInvariant(), l => l[(l.IndexOf(':') + 1)..].Trim());
                // Without a Content-Length the body is taken as empty.
                var length = headers.TryGetValue("content-length", out var cl) ? int.Parse(cl) : 0;
                var body = new byte[length];
                var read = 0;
                // Reads until the declared length has arrived; a zero-byte read means the client
                // closed mid-body, and the connection is dropped.
                while (read < length)
                {
                    var n = await stream.ReadAsync(body.AsMemory(read, length - read));
                    if (n == 0)
                        return;
                    read += n;
                }
                string status, text;
                var extra = "";
                // A missing or different Authorization gets a 401 with a Basic challenge and is
                // not recorded. The body has already been read, so the client can retry on the
                // same connection.
                if (!headers.TryGetValue("authorization", out var auth) || auth != ExpectedAuthorization)
                {
                    status = "401 Unauthorized";
                    text = "";
                    extra = "WWW-Authenticate: Basic realm=\"ews\"\r\n";
                }
                else
                {
                    var envelope = XElement.Parse(Encoding.UTF8.GetString(body));
                    lock (Requests)
                        Requests.Add(envelope);
                    var answer = _answer(envelope.Element(S + "Body").Elements().First());
                    // A null answer from the test function becomes a 500 carrying a client SOAP
                    // fault.
                    status = answer == null ? "500 Internal Server Error" : "200 OK";
                    text = (answer == null
                        ? Envelope(new XElement(S + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", "The request is not supported.")))
                        : Envelope(answer)).ToString(SaveOptions.DisableFormatting);
                }
                var bytes = Encoding.UTF8.GetBytes(text);
                // The extra text places the challenge header before the blank line that ends the
                // head.
                var response = $"HTTP/1.1 {status}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n{extra}\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
                await stream.WriteAsync(bytes);
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time so that nothing past the blank line is consumed and the body stays
    /// in the stream. Returns null on end of stream or on an IO error.
    /// </summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            int n;
            try
            {
                n = await stream.ReadAsync(one);
            }
            catch (IOException)
            {
                return null;
            }
            if (n == 0)
                return null;
            buffer.Add(one[0]);
            if (buffer.Count >= 4 && buffer[^1] == '\n' && buffer[^2] == '\r' && buffer[^3] == '\n' && buffer[^4] == '\r')
                return Encoding.ASCII.GetString(buffer.ToArray());
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
