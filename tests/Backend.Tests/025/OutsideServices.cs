using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Backend.Tests.Part025;

/// <summary>
/// The outside HTTPS services the maintenance program reaches through its HTTPS proxy, played by the test: TLS under a
/// certificate of their hosts (the program trusts it through SSL_CERT_FILE). The FQDN service answers a creation
/// request with a request id to poll, and each poll with the creation completed; the address reputation service takes
/// the reported addresses and refuses the rest (the block-list download). Keeps the bodies of both kinds of request.
/// </summary>
internal sealed class OutsideServices
{
    public const string FqdnHost = "activate.pbxvendor.example";
    public const string ReputationHost = "pbxservices.example";
    private readonly X509Certificate2 _certificate;
    private readonly List<string> _fqdnRequests = [];
    private readonly List<string> _reports = [];
    public readonly string CertificateFile;

    public OutsideServices(string folder)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + FqdnHost, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(FqdnHost);
        names.AddDnsName(ReputationHost);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        CertificateFile = Path.Combine(folder, "outside-services-" + Guid.NewGuid().ToString("N")[..8] + ".pem");
        File.WriteAllText(CertificateFile, _certificate.ExportCertificatePem());
    }

    /// <summary>The bodies of the FQDN creation requests so far.</summary>
    public string[] FqdnRequests
    {
        get { lock (_fqdnRequests) return _fqdnRequests.ToArray(); }
    }

    /// <summary>The bodies of the address reports so far.</summary>
    public string[] Reports
    {
        get { lock (_reports) return _reports.ToArray(); }
    }

    /// <summary>Serves the requests of one tunnel.</summary>
    public async Task Serve(Stream tunnel)
    {
        await using var tls = new SslStream(tunnel);
        await tls.AuthenticateAsServerAsync(_certificate);
        for (var start = await TorreLinRun.ReadLine(tls); start.Length > 0; start = await TorreLinRun.ReadLine(tls))
        {
            var length = 0;
            for (var header = await TorreLinRun.ReadLine(tls); header.Length > 0; header = await TorreLinRun.ReadLine(tls))
                if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(header["Content-Length:".Length..].Trim());
            var body = new byte[length];
            await tls.ReadExactlyAsync(body);
            var (status, answer) = start.Split(' ') switch
            {
                ["POST", "/apiv2/FQDN", ..] => Keep(_fqdnRequests, body,
                    "{\"RequestId\":7,\"RequestKey\":\"key7\",\"TotalTimeFQDN\":30,\"ExpectingTimeFQDN\":5,\"ClientCheckStatusIntervalInSeconds\":1}"),
                ["GET", var path, ..] when path.StartsWith("/apiv2/FQDN?", StringComparison.Ordinal) => ("200 OK", "{\"Status\":\"COMPLETED\",\"WebmeetingFQDN\":\"wm.test.local\"}"),
                ["POST", "/v1/red", ..] => Keep(_reports, body, "{}"),
                _ => ("502 Bad Gateway", "")
            };
            var bytes = Encoding.UTF8.GetBytes(answer);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n\r\n"));
            await tls.WriteAsync(bytes);
        }
    }

    private static (string, string) Keep(List<string> requests, byte[] body, string answer)
    {
        lock (requests)
            requests.Add(Encoding.UTF8.GetString(body));
        return ("200 OK", answer);
    }
}
