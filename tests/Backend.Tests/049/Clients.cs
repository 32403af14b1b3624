using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using ProtoBuf;

namespace Backend.Tests.Part049;

/// <summary>A client library channel logged in as a new extension, with the messages of its stream.</summary>
internal sealed class Client : IAsyncDisposable
{
    public IClientChannel Channel { get; }
    public string Number { get; }
    public List<IExtensible> Events { get; } = new();

    /// <summary>Completed when the notification stream has started.</summary>
    public TaskCompletionSource Connected { get; } = new();

    Client(IClientChannel channel, string number)
    {
        Channel = channel;
        Number = number;
        channel.ServerEvent += (_, message) => { lock (Events) Events.Add(message); };
        channel.Connected += (_, _) => Connected.TrySetResult();
        channel.Disconnected += (_, _) => Disconnected.TrySetResult();
    }

    public static async Task<Client> LogIn(Action<SOLLAVEX.Configuration.Extension> setup = null)
    {
        var number = Users.Make("pw-" + Guid.NewGuid().ToString("N")[..8], setup);
        var ext = (SOLLAVEX.Configuration.Extension)SOLLAVEX.Configuration.PhoneSystem.Root.GetDNByNumber(number);
        // the server's object model takes the new extension in on its event thread
        await Task.Delay(1000);
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var client = new Client(channel, number);
        var info = await channel.LoginAsync(number, ext.AuthPassword);
        if (!channel.IsAuthenticated) throw new InvalidOperationException(info?.ValidationMessage ?? "log-in failed");
        return client;
    }

    public async Task<T> Request<T>(IExtensible request) where T : class, IExtensible
    {
        var reply = await Channel.RequestAsync(request);
        return reply as T ?? throw new InvalidOperationException($"{reply?.GetType().Name}: {(reply as ResponseAcknowledge)?.Message}");
    }

    /// <summary>Waits until the stream has brought a message of the type that passes the test.</summary>
    public async Task<T> WaitFor<T>(Func<T, bool> test = null) where T : class, IExtensible
    {
        for (var i = 0; i < 200; i++)
        {
            lock (Events)
                if (Events.OfType<T>().FirstOrDefault(m => test == null || test(m)) is { } found) return found;
            await Task.Delay(50);
        }
        lock (Events)
            throw new TimeoutException($"no {typeof(T).Name} on the stream: " + string.Join(",", Events.Select(e => e.GetType().Name)));
    }

    /// <summary>Completed when the notification stream has ended.</summary>
    public TaskCompletionSource Disconnected { get; } = new();

    public async ValueTask DisposeAsync()
    {
        try { await Channel.LogoutAsync(); } catch { }
    }
}
