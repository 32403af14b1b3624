/*
 * Stand-in for the Exchange web services client's service object: each call sends its EWS SOAP
 * operation (ResolveNames, FindFolder, FindItem, SyncFolderItems, GetItem, Subscribe, Unsubscribe) to
 * Url with the credentials and reads the answer into the returned objects. The TLS check defers to
 * ServicePointManager.ServerCertificateValidationCallback when the caller sets one.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Data;

public class ExchangeService
{
    public ExchangeService(ExchangeVersion requestedServerVersion)
    {
        RequestedServerVersion = requestedServerVersion;
    }

    public ExchangeVersion RequestedServerVersion { get; }

    public ExchangeCredentials Credentials { get; set; }

    public bool UseDefaultCredentials { get; set; }

    public ImpersonatedUserId ImpersonatedUserId { get; set; }

    public Uri Url { get; set; }

    /// <summary>
    /// The flag is stored, but nothing here reads it, so no trace is written. In the real client,
    /// setting it writes request and response traces to the trace listener.
    /// </summary>
    public bool TraceEnabled { get; set; }

    /// <summary>Request timeout in milliseconds.</summary>
    public int Timeout { get; set; } = 100000;

    public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

    /// <summary>Finds the EWS address of the mailbox by autodiscover and sets Url.</summary>
    public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
    {
        Url = new AutodiscoverService(this).GetEwsUrl(emailAddress, validateRedirectionUrlCallback);
    }

    public async Task<NameResolutionCollection> ResolveName(string nameToResolve, ResolveNameSearchLocation searchScope, bool returnContactDetails)
    {
        var scope = searchScope switch
        {
            ResolveNameSearchLocation.DirectoryOnly => "ActiveDirectory",
            ResolveNameSearchLocation.DirectoryThenContacts => "ActiveDirectoryContacts",
            ResolveNameSearchLocation.ContactsOnly => "Contacts",
            _ => "ContactsActiveDirectory"
        };
        var message = await Send(
            new XElement(Soap.M + "ResolveNames",
                new XAttribute("ReturnFullContactData", returnContactDetails ? "true" : "false"),
                new XAttribute("SearchScope", scope),
                new XElement(Soap.M + "UnresolvedEntry", nameToResolve)),
            default, "ErrorNameResolutionNoResults").ConfigureAwait(false);
        var resolutions = message.Element(Soap.M + "ResolutionSet")?.Elements(Soap.T + "Resolution") ?? [];
        return new NameResolutionCollection(resolutions.Select(r =>
        {
            var mailbox = r.Element(Soap.T + "Mailbox");
            var id = ItemId.FromXml(mailbox?.Element(Soap.T + "ItemId"));
            return new NameResolution
            {
                Mailbox = new EmailAddress((string)mailbox?.Element(Soap.T + "Name"), (string)mailbox?.Element(Soap.T + "EmailAddress")),
                Contact = r.Element(Soap.T + "Contact") is { } contact ? Contact.FromResolution(contact, id) : null
            };
        }));
    }

    public async Task<FindFoldersResults> FindFolders(FolderId parentFolderId, FolderView view)
    {
        var message = await Send(
            new XElement(Soap.M + "FindFolder",
                new XAttribute("Traversal", "Shallow"),
                new XElement(Soap.M + "FolderShape", new XElement(Soap.T + "BaseShape", "Default")),
                Paging(Soap.M + "IndexedPageFolderView", view.PageSize, view.Offset),
                new XElement(Soap.M + "ParentFolderIds", parentFolderId.ToXml()))).ConfigureAwait(false);
        var folders = message.Element(Soap.M + "RootFolder")?.Element(Soap.T + "Folders")?.Elements() ?? [];
        return new FindFoldersResults(folders.Select(Folder.FromXml).ToList());
    }

    public async Task<FindItemsResults<Item>> FindItems(FolderId parentFolderId, ItemView view)
    {
        var propertySet = view.PropertySet ?? new PropertySet();
        var message = await Send(
            new XElement(Soap.M + "FindItem",
                new XAttribute("Traversal", "Shallow"),
                propertySet.ToXml(Soap.M + "ItemShape"),
                Paging(Soap.M + "IndexedPageItemView", view.PageSize, view.Offset),
                new XElement(Soap.M + "ParentFolderIds", parentFolderId.ToXml()))).ConfigureAwait(false);
        var root = message.Element(Soap.M + "RootFolder");
        var items = root?.Element(Soap.T + "Items")?.Elements().Select(e => Item.FromXml(e, propertySet)).ToList() ?? new List<Item>();
        var more = (string)root?.Attribute("IncludesLastItemInRange") == "false";
        int? next = more && root.Attribute("IndexedPagingOffset") is { } offset ? int.Parse(offset.Value, CultureInfo.InvariantCulture) : null;
        return new FindItemsResults<Item>(items, more, next);
    }

    public async Task<ChangeCollection<ItemChange>> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds,
        int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
    {
        var ignored = ignoredItemIds?.ToList();
        var message = await Send(
            new XElement(Soap.M + "SyncFolderItems",
                propertySet.ToXml(Soap.M + "ItemShape"),
                new XElement(Soap.M + "SyncFolderId", syncFolderId.ToXml()),
                string.IsNullOrEmpty(syncState) ? null : new XElement(Soap.M + "SyncState", syncState),
                ignored is { Count: > 0 } ? new XElement(Soap.M + "Ignore", ignored.Select(i => i.ToXml())) : null,
                new XElement(Soap.M + "MaxChangesReturned", maxChangesReturned),
                new XElement(Soap.M + "SyncScope", syncScope.ToString()))).ConfigureAwait(false);
        var changes = new List<ItemChange>();
        foreach (var change in message.Element(Soap.M + "Changes")?.Elements() ?? [])
        {
            var type = change.Name.LocalName switch
            {
                "Create" => ChangeType.Create,
                "Update" => ChangeType.Update,
                "Delete" => ChangeType.Delete,
                _ => ChangeType.ReadFlagChange
            };
            var itemElement = change.Elements().FirstOrDefault(e => e.Name.LocalName != "ItemId" && e.Name.LocalName != "IsRead");
            var item = itemElement == null ? null : Item.FromXml(itemElement, propertySet);
            changes.Add(new ItemChange
            {
                ChangeType = type,
                Item = item,
                ItemId = item?.Id ?? ItemId.FromXml(change.Element(Soap.T + "ItemId"))
            });
        }
        return new ChangeCollection<ItemChange>(changes, (string)message.Element(Soap.M + "SyncState"),
            (string)message.Element(Soap.M + "IncludesLastItemInRange") == "false");
    }

    public async Task<StreamingSubscription> SubscribeToStreamingNotifications(IEnumerable<FolderId> folderIds, params EventType[] eventTypes)
    {
        var message = await Send(
            new XElement(Soap.M + "Subscribe",
                new XElement(Soap.M + "StreamingSubscriptionRequest",
                    new XElement(Soap.T + "FolderIds", folderIds.Select(f => f.ToXml())),
                    new XElement(Soap.T + "EventTypes", eventTypes.Select(e => new XElement(Soap.T + "EventType", e + "Event")))))).ConfigureAwait(false);
        return new StreamingSubscription(this, ImpersonatedUserId, (string)message.Element(Soap.M + "SubscriptionId"));
    }

    private static XElement Paging(XName name, int pageSize, int offset) =>
        new(name, new XAttribute("MaxEntriesReturned", pageSize), new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning"));

    internal HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            Credentials = UseDefaultCredentials ? CredentialCache.DefaultCredentials : Credentials?.ToNetworkCredentials(),
            PreAuthenticate = true,
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                ServicePointManager.ServerCertificateValidationCallback is { } callback
                    ? callback(request, certificate, chain, errors)
                    : errors == System.Net.Security.SslPolicyErrors.None
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    internal HttpRequestMessage CreateRequest(ImpersonatedUserId impersonation, XElement body)
    {
        // A missing Url raises ServiceRequestException in this stub. The real client raises
        // ServiceLocalException with this message.
        if (Url == null)
        {
            throw new ServiceRequestException("The Url property on the ExchangeService object must be set.", null);
        }
        var request = new HttpRequestMessage(HttpMethod.Post, Url)
        {
            Content = new StringContent(Soap.Envelope(RequestedServerVersion, impersonation, body).ToString(SaveOptions.DisableFormatting),
                Encoding.UTF8, "text/xml")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/xml"));
        foreach (var header in HttpHeaders)
        {
            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
        return request;
    }

    /// <summary>Sends one operation and gives its (first) response message.</summary>
    internal Task<XElement> Send(XElement body) => Send(body, default);

    internal async Task<XElement> Send(XElement body, CancellationToken token, params string[] toleratedErrors) =>
        (await Send(ImpersonatedUserId, body, token, toleratedErrors).ConfigureAwait(false)).FirstOrDefault()
        ?? throw new ServiceResponseException("The answer holds no response message.", "ErrorInvalidResponse");

    internal async Task<List<XElement>> Send(ImpersonatedUserId impersonation, XElement body, CancellationToken token, params string[] toleratedErrors)
    {
        using var client = CreateHttpClient(TimeSpan.FromMilliseconds(Timeout));
        using var request = CreateRequest(impersonation, body);
        string text;
        HttpStatusCode status;
        // Only HttpRequestException is wrapped into ServiceRequestException. A timeout or a
        // cancelled token leaves this method as TaskCanceledException, while the real client
        // reports a timed-out request as ServiceRequestException.
        try
        {
            using var response = await client.SendAsync(request, token).ConfigureAwait(false);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new ServiceRequestException($"The request failed. {ex.Message}", ex);
        }

        XDocument answer = null;
        try
        {
            answer = XDocument.Parse(text);
        }
        catch (System.Xml.XmlException)
        {
        }
        if (answer?.Root?.Name != Soap.S + "Envelope")
        {
            throw new ServiceRequestException($"The request failed. The remote server returned an error: ({(int)status}) {status}.", null);
        }
        return Soap.ResponseMessages(answer.Root, toleratedErrors);
    }
}
