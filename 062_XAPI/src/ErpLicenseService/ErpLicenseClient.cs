/*
 * Client of the ERP licence and support API: support tickets, key replacement and reseller
 * (partner) links of a licence key. Requests and answers are JSON (the ticket is a multipart form
 * with its attachments). An answer other than 2xx raises ApiException; a problem answer (RFC 7807
 * with the ERP's ErrorCode) raises ApiException<ExtendedProblemDetails> carrying it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace XAPI.ErpLicenseService;

public interface IErpLicenseClient
{
    Task CreateSupportTicketAsync(string facilityId, string subject, string body, IEnumerable<string> emails, IEnumerable<FileParameter> attachments, CancellationToken cancellationToken = default);

    Task ReplaceKeyAsync(KeyReplaceRequest request, CancellationToken cancellationToken = default);

    Task<ResellerInfoResponse> ResellerInfoAsync(int resellerId, CancellationToken cancellationToken = default);

    Task LinkResellerAsync(LinkResellerRequest request, CancellationToken cancellationToken = default);

    Task UnlinkResellerAsync(UnlinkResellerRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Each request URI is built from BaseUrl when the call is made, so a changed BaseUrl affects later
/// calls only. Because SendAsync passes an absolute URI, any BaseAddress set on the injected
/// HttpClient is ignored.
/// </summary>
public class ErpLicenseClient(HttpClient httpClient) : IErpLicenseClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. One instance serves
    /// request bodies and parsed answers alike.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Where the API is; ERP_URL_OVERRIDE replaces it.</summary>
    public string BaseUrl { get; set; } = "https://erp.example/";

    public async Task CreateSupportTicketAsync(string facilityId, string subject, string body, IEnumerable<string> emails, IEnumerable<FileParameter> attachments, CancellationToken cancellationToken = default)
    {
        // A null facility id, subject or body is sent as an empty field, not left out.
        using var content = new MultipartFormDataContent
        {
            { new StringContent(facilityId ?? ""), "FacilityId" },
            { new StringContent(subject ?? ""), "Subject" },
            { new StringContent(body ?? ""), "Body" },
        };
        // Each address becomes its own part under the repeated name Emails. A null list sends
        // none.
        foreach (var email in emails ?? [])
            content.Add(new StringContent(email ?? ""), "Emails");
        foreach (var file in attachments ?? [])
        {
            // Disposing content at the end of the method also disposes this part and with it
            // file.Data, so the caller's stream can't be reused after the call.
            var part = new StreamContent(file.Data);
            // Parse throws FormatException on a malformed content type, before anything is sent.
            part.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType ?? "application/octet-stream");
            // The file name goes into the part's Content-Disposition; a null name becomes
            // attachment.
            content.Add(part, "Attachments", file.FileName ?? "attachment");
        }
        // Only failure matters here; the returned body is discarded.
        await SendAsync(HttpMethod.Post, "api/support/ticket", content, cancellationToken);
    }

    public async Task ReplaceKeyAsync(KeyReplaceRequest request, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "api/key/replace", JsonContent.Create(request, options: Json), cancellationToken);

    public async Task<ResellerInfoResponse> ResellerInfoAsync(int resellerId, CancellationToken cancellationToken = default)
    {
        // The id is formatted into the path: 42 gives api/reseller/42.
        var text = await SendAsync(HttpMethod.Get, $"api/reseller/{resellerId}", null, cancellationToken);
        // Deserialize returns null for a body that is the JSON literal null and throws
        // JsonException on an empty or malformed body; neither case is caught here.
        return JsonSerializer.Deserialize<ResellerInfoResponse>(text, Json);
    }

    public async Task LinkResellerAsync(LinkResellerRequest request, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "api/reseller/link", JsonContent.Create(request, options: Json), cancellationToken);

    public async Task UnlinkResellerAsync(UnlinkResellerRequest request, CancellationToken cancellationToken = default) =>
        await SendAsync(HttpMethod.Post, "api/reseller/unlink", JsonContent.Create(request, options: Json), cancellationToken);

    private async Task<string> SendAsync(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
    {
        // BaseUrl first gets exactly one trailing slash so the join keeps its last segment: a base
        // ending in /erp plus api/key/replace gives /erp/api/key/replace, whereas without the
        // slash erp would be replaced.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(BaseUrl.TrimEnd('/') + "/"), path)) { Content = content };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // The body is read for every status, because a failure puts it into the exception.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (response.IsSuccessStatusCode)
            return text;

        var status = (int)response.StatusCode;
        ExtendedProblemDetails problem = null;
        // Any JSON object deserializes here, even one with none of the problem fields, so problem
        // is non-null for every object body. Non-JSON text or an empty body throws and is
        // swallowed, so that case falls through to the plain exception.
        try
        {
            problem = JsonSerializer.Deserialize<ExtendedProblemDetails>(text, Json);
        }
        catch (JsonException)
        {
        }
        // The problem's Title becomes the message when present; otherwise a fixed text is used.
        if (problem != null)
            throw new ApiException<ExtendedProblemDetails>(problem.Title ?? "The ERP refused the request.", status, text, problem, null);
        // Reached for bodies that aren't JSON, empty bodies, and the JSON literal null.
        throw new ApiException("The ERP refused the request.", status, text, null);
    }
}

/// <summary>An answer of the ERP other than 2xx.</summary>
public class ApiException(string message, int statusCode, string response, Exception innerException) : Exception(message, innerException)
{
    public int StatusCode { get; } = statusCode;

    public string Response { get; } = response;
}

/// <summary>An answer of the ERP other than 2xx, with its parsed body.</summary>
public class ApiException<TResult>(string message, int statusCode, string response, TResult result, Exception innerException)
    : ApiException(message, statusCode, response, innerException)
{
    public TResult Result { get; } = result;
}

/// <summary>A problem answer (RFC 7807) with the ERP's error code.</summary>
public class ExtendedProblemDetails
{
    public string Type { get; set; }

    public string Title { get; set; }

    public int? Status { get; set; }

    public string Detail { get; set; }

    /// <summary>
    /// This is the ERP's own code, carried alongside the standard problem fields.
    /// </summary>
    public string ErrorCode { get; set; }
}

public class KeyReplaceRequest
{
    public string OldLicenseKey { get; set; }

    public string NewLicenseKey { get; set; }
}

public class LinkResellerRequest
{
    public string LicenseKey { get; set; }

    public string PartnerId { get; set; }
}

public class UnlinkResellerRequest
{
    public string LicenseKey { get; set; }
}

public class ResellerInfoResponse
{
    public string PartnerId { get; set; }

    public string Name { get; set; }
}

/// <summary>A file sent with a request.</summary>
public class FileParameter(Stream data, string fileName = null, string contentType = null)
{
    /// <summary>
    /// The stream is read from its current position when the request is sent.
    /// </summary>
    public Stream Data { get; } = data;

    public string FileName { get; } = fileName;

    public string ContentType { get; } = contentType;
}
