/*
 * Stand-in for the Exchange web services client's streaming notifications: a subscription made by
 * Subscribe, and a connection that holds one GetStreamingEvents request open for its lifetime, reads
 * the answer envelopes as they arrive and raises OnNotificationEvent per notified subscription,
 * OnSubscriptionError for an error answer and OnDisconnect when the server ends the answer.
 */
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public sealed class StreamingSubscription
{
    private readonly ImpersonatedUserId impersonation;

    internal StreamingSubscription(ExchangeService service, ImpersonatedUserId impersonation, string id)
    {
        Service = service;
        this.impersonation = impersonation;
        Id = id;
    }

    public string Id { get; }

    public ExchangeService Service { get; }

    public Task Unsubscribe() =>
        Service.Send(impersonation, new XElement(Soap.M + "Unsubscribe", new XElement(Soap.M + "SubscriptionId", Id)), default);
}

public sealed class NotificationEventArgs : EventArgs
{
    internal NotificationEventArgs(StreamingSubscription subscription)
    {
        Subscription = subscription;
    }

    public StreamingSubscription Subscription { get; }
}

public sealed class SubscriptionErrorEventArgs : EventArgs
{
    internal SubscriptionErrorEventArgs(StreamingSubscription subscription, Exception exception)
    {
        Subscription = subscription;
        Exception = exception;
    }

    public StreamingSubscription Subscription { get; }

    public Exception Exception { get; }
}

public delegate void NotificationEventDelegate(object sender, NotificationEventArgs args);

public delegate void SubscriptionErrorDelegate(object sender, SubscriptionErrorEventArgs args);

public sealed class StreamingSubscriptionConnection
{
    private readonly ExchangeService service;
    private readonly int lifetime;
    private readonly List<StreamingSubscription> subscriptions = new();
    private CancellationTokenSource reading;

    public StreamingSubscriptionConnection(ExchangeService service, int lifetime)
    {
        this.service = service;
        // The lifetime is sent as given, with no range check; the real constructor throws
        // ArgumentOutOfRangeException for a lifetime outside 1 to 30 minutes.
        this.lifetime = lifetime;
    }

    public event NotificationEventDelegate OnNotificationEvent;

    public event SubscriptionErrorDelegate OnSubscriptionError;

    public event SubscriptionErrorDelegate OnDisconnect;

    public IEnumerable<StreamingSubscription> CurrentSubscriptions
    {
        get
        {
            lock (subscriptions)
            {
                return subscriptions.ToList();
            }
        }
    }

    public bool IsOpen { get; private set; }

    public void AddSubscription(StreamingSubscription subscription)
    {
        lock (subscriptions)
        {
            subscriptions.Add(subscription);
        }
    }

    public void RemoveSubscription(StreamingSubscription subscription)
    {
        lock (subscriptions)
        {
            subscriptions.Remove(subscription);
        }
    }

    /// <summary>Sends GetStreamingEvents and returns once the server has answered with its headers.</summary>
    public void Open()
    {
        if (IsOpen)
        {
            throw new InvalidOperationException("The connection is already open.");
        }
        var ids = CurrentSubscriptions.Select(s => s.Id).ToList();
        if (ids.Count == 0)
        {
            throw new InvalidOperationException("No subscriptions have been added to this connection.");
        }
        reading = new CancellationTokenSource();
        var client = service.CreateHttpClient(Timeout.InfiniteTimeSpan);
        var request = service.CreateRequest(service.ImpersonatedUserId,
            new XElement(Soap.M + "GetStreamingEvents",
                new XElement(Soap.M + "SubscriptionIds", ids.Select(id => new XElement(Soap.T + "SubscriptionId", id))),
                new XElement(Soap.M + "ConnectionTimeout", lifetime)));
        HttpResponseMessage response;
        try
        {
            response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, reading.Token).GetAwaiter().GetResult();
        }
        catch (HttpRequestException ex)
        {
            client.Dispose();
            throw new ServiceRequestException($"The request failed. {ex.Message}", ex);
        }
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            client.Dispose();
            throw new ServiceRequestException($"The request failed. The remote server returned an error: ({(int)response.StatusCode}) {response.StatusCode}.", null);
        }
        IsOpen = true;
        _ = Read(client, response, reading.Token);
    }

    public void Close()
    {
        IsOpen = false;
        reading?.Cancel();
    }

    private async Task Read(HttpClient client, HttpResponseMessage response, CancellationToken token)
    {
        Exception error = null;
        try
        {
            using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, Async = true });
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "Envelope")
                {
                    continue;
                }
                var envelope = (XElement)await XNode.ReadFromAsync(reader, token).ConfigureAwait(false);
                foreach (var message in Soap.ResponseMessages(envelope))
                {
                    foreach (var notification in message.Element(Soap.M + "Notifications")?.Elements(Soap.M + "Notification") ?? [])
                    {
                        var id = (string)notification.Element(Soap.T + "SubscriptionId");
                        var subscription = CurrentSubscriptions.FirstOrDefault(s => s.Id == id);
                        if (subscription != null && notification.Elements().Any(e => e.Name.LocalName != "SubscriptionId" && e.Name.LocalName != "StatusEvent"))
                        {
                            OnNotificationEvent?.Invoke(this, new NotificationEventArgs(subscription));
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            response.Dispose();
            client.Dispose();
        }
        // After Close the token is cancelled, so no event is raised here; the real connection also
        // raises OnDisconnect when the caller closes it.
        if (token.IsCancellationRequested)
        {
            return;
        }
        IsOpen = false;
        if (error is ServiceResponseException)
        {
            // The error always comes with a null Subscription and ends the whole connection here;
            // the real connection names the failing subscription when the error belongs to one.
            OnSubscriptionError?.Invoke(this, new SubscriptionErrorEventArgs(null, error));
        }
        else
        {
            OnDisconnect?.Invoke(this, new SubscriptionErrorEventArgs(null, error));
        }
    }
}
