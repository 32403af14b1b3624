using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using MyPhoneClientChannelNet.Interfaces;
using Npgsql;
using ProtoBuf;
using SOLLAVEX.Configuration;
using DateTime = System.DateTime;

namespace Backend.Tests.Part049;

/// <summary>
/// A user logged in through the client library, keeping what its notification stream brings.
/// </summary>
internal sealed class ChatClient : IAsyncDisposable
{
    readonly List<IExtensible> events = [];

    public IClientChannel Channel { get; }
    public string Number { get; }

    ChatClient(IClientChannel channel, string number)
    {
        Channel = channel;
        Number = number;
        channel.ServerEvent += (_, m) => { lock (events) events.Add(m); };
    }

    public static async Task<ChatClient> Login(string number, string password = "chat-pass-1")
    {
        var channel = ClientChannelFactory.CreateChannel(NullLogger.Instance, MyPhoneHost.Url, "Backend.Tests", false);
        var client = new ChatClient(channel, number);
        await DropConversations(number);
        var info = await channel.LoginAsync(number, password);
        if (!channel.IsAuthenticated)
            throw new InvalidOperationException("log-in failed: " + info?.ValidationMessage);
        return client;
    }

    /// <summary>A new extension of its own, logged in.</summary>
    public static Task<ChatClient> New(Action<Extension> setup = null) => Login(Users.Make("chat-pass-1", setup));

    public async Task<T> Request<T>(IExtensible request) where T : class, IExtensible
    {
        var answer = await Channel.RequestAsync(request);
        return answer as T ?? throw new InvalidOperationException($"{typeof(T).Name} expected, got {answer?.GetType().Name}: {answer}");
    }

    public Task<IExtensible> Request(IExtensible request) => Channel.RequestAsync(request);

    /// <summary>What <paramref name="pick"/> finds first in the stream's messages of type T, waiting up to 15 s for it.</summary>
    public async Task<R> WaitFor<T, R>(Func<T, R> pick, int timeoutMs = 15000) where T : class where R : class
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < until)
        {
            lock (events)
                foreach (var e in events)
                    if (e is T t && pick(t) is { } found)
                        return found;
            await Task.Delay(50);
        }
        throw new TimeoutException($"no {typeof(T).Name} came on {Number}'s stream");
    }

    /// <summary>The stream's chat message whose text is <paramref name="text"/>.</summary>
    public Task<ChatMessage> Message(string text) => WaitFor<ResponseMyMessages, ChatMessage>(r => r.Messages.FirstOrDefault(m => m.Message == text));

    public async ValueTask DisposeAsync()
    {
        try { await Channel.LogoutAsync(); } catch { }
        await DropConversations(Number);
    }

    /// <summary>
    /// Deletes the conversations the extension is a member of (numbers come again in every run,
    /// and a conversation is found by its parties), with their messages.
    /// </summary>
    static async Task DropConversations(string number)
    {
        var db = MyPhoneHost.Host.Services.GetRequiredService<NpgsqlDataSource>();
        await using var conn = await db.OpenConnectionAsync();
        foreach (var sql in new[]
        {
            "delete from chat_message where fkid_chat_conversation in (select fkid_conversation from chat_conversation_member where participant_no=$1 and coalesce(participant_pbx, '')='')",
            "delete from chat_conversation where id in (select fkid_conversation from chat_conversation_member where participant_no=$1 and coalesce(participant_pbx, '')='')",
        })
        {
            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.Add(new NpgsqlParameter { Value = number });
            await cmd.ExecuteNonQueryAsync();
        }
    }
}

/// <summary>Chat is on when CHAT_IS_ENABLED is 1 (or unset) and CHAT_VERSION is 4.</summary>
internal static class ChatSwitch
{
    public static async Task On(ChatClient probe)
    {
        PhoneSystem.Root.SetParameter("CHAT_VERSION", "4");
        PhoneSystem.Root.SetParameter("CHAT_IS_ENABLED", "1");
        await UntilAllowed(probe, true);
    }

    public static async Task UntilAllowed(ChatClient probe, bool allowed)
    {
        for (var i = 0; i < 200; i++)
        {
            var answer = await probe.Request(new RequestUnreadMessagesCount());
            var disabled = answer is ResponseAcknowledge { ErrorType: ErrorCodes.ChatIsDisabled };
            if (disabled != allowed)
                return;
            await Task.Delay(50);
        }
        throw new TimeoutException("chat switch did not change");
    }
}
