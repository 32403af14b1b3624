/*
 * Drives two or three chat users through a running server with ChatClient requests, then checks
 * the answers and what each party's stream receives. Each test first calls ChatSwitch.On. Most
 * tests then start a conversation with the Conversation helper, which sends a first message and
 * waits until the recipient has it, so later steps can use the ids the recipient sees. The waiting
 * steps pass WaitFor a selector that returns the wanted value, or null for a message that does not
 * match. Being in the management console collection, these tests do not run in parallel with the
 * other tests of that collection.
 */
using MyPhone.Notifications;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>
/// The chat line between two logged-in users beyond sending: edits, reactions, typing and the
/// conversation's life (made, renamed, refreshed, deleted).
/// </summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class ChatLineTests
{
    /// <summary>A conversation between two users, made by a first message; that message as the recipient got it.</summary>
    internal static async Task<ChatMessage> Conversation(ChatClient a, ChatClient b, string text)
    {
        // Sends to one recipient, addressed by extension number only. If Success is false, the
        // acknowledgement's Message becomes the assertion's failure text.
        var ack = await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = text, Recipients = { new ChatRecipient { ExtNumber = b.Number } } });
        Assert.True(ack.Success, ack.Message);
        // Returns the recipient's copy, so callers get the message id and conversation id as b
        // sees them.
        return await b.Message(text);
    }

    [Fact]
    public async Task EditedMessageAndReactionReachTheOtherParty()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var got = await Conversation(a, b, "to be edited");

        // Only the sender may edit. b, the recipient, is refused with NoPermission before a edits
        // the same message.
        var notMine = await b.Request<ResponseAcknowledge>(new RequestEditChatMessage { IdMessage = got.Id, Message = "b's edit" });
        Assert.Equal(ErrorCodes.NoPermission, notMine.ErrorType);

        Assert.True((await a.Request<ResponseAcknowledge>(new RequestEditChatMessage { IdMessage = got.Id, Message = "edited by a" })).Success);
        // Matching on both the id and the new text skips any other change notification for this
        // message. The conversation id must stay the one the first message made.
        var edited = await b.WaitFor<NotificationChatMessageChanged, NotificationChatMessageChanged>(n => n.IdMessage == got.Id && n.Message == "edited by a" ? n : null);
        Assert.Equal(got.IdConversation, edited.IdConversation);

        // The recipient may react to the message even though it may not edit it.
        Assert.True((await b.Request<ResponseAcknowledge>(new RequestSetMessageEmoji { IdMessage = got.Id, Emoji = "thumbs-up" })).Success);
        // The selector picks, from a's change notification, the recipient entry that carries the
        // emoji. IsSender being false shows the reaction is recorded for b, not for a.
        var reaction = await a.WaitFor<NotificationChatMessageChanged, ChatRecipientRef>(n => n.IdMessage == got.Id ? n.Recipients.FirstOrDefault(r => r.Emoji == "thumbs-up") : null);
        Assert.False(reaction.IsSender);
    }

    [Fact]
    public async Task TypingReachesTheOtherParty()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);
        var got = await Conversation(a, b, "about to type");

        // The typing signal is sent as a request and answered with an acknowledgement. b's stream
        // then carries a ChatTyping for the same conversation that names a as the user.
        Assert.True((await a.Request<ResponseAcknowledge>(new ChatTyping { IdConversation = got.IdConversation })).Success);
        var typing = await b.WaitFor<ChatTyping, ChatTyping>(t => t.IdConversation == got.IdConversation ? t : null);
        Assert.Equal(a.Number, typing.User);
    }

    [Fact]
    public async Task ConversationIsMadeRenamedRefreshedAndDeleted()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);

        // Made by request with no message sent yet; IsNew true marks a fresh conversation.
        var made = await a.Request<ResponseConversationInfo>(new RequestCreateConversation { Party = b.Number, PublicName = "planning" });
        Assert.True(made.IsNew);
        // IdConversation is nullable; a conversation made this way is expected to carry one.
        var idCnv = made.Conversation.IdConversation!.Value;
        Assert.Equal("planning", made.Conversation.PublicName);
        Assert.Contains(made.Conversation.Recipients, r => r.Recipient.ExtNumber == b.Number);

        // Asking again by id answers with the existing conversation rather than making a new one.
        var again = await a.Request<ResponseConversationInfo>(new RequestCreateConversation { IdConversation = idCnv });
        Assert.False(again.IsNew);

        Assert.True((await a.Request<ResponseAcknowledge>(new RequestUpdateConversation { IdConversation = idCnv, PublicName = "planning 2" })).Success);
        // The rename reaches b as a ResponseConversationInfo on its stream, matched by id and by
        // the new public name.
        var renamed = await b.WaitFor<ResponseConversationInfo, ChatPartyInfo>(r => r.Conversation?.IdConversation == idCnv && r.Conversation.PublicName == "planning 2" ? r.Conversation : null);
        Assert.Equal(idCnv, renamed.IdConversation);

        // A member may refresh the conversation, but a third user who is not a member is refused
        // with NoPermission.
        Assert.True((await b.Request<ResponseAcknowledge>(new RequestRefreshConversation { IdConversation = idCnv })).Success);
        var notMember = await ChatClient.New();
        // Disposes the non-member as soon as its single request has been answered.
        await using (notMember)
            Assert.Equal(ErrorCodes.NoPermission, (await notMember.Request<ResponseAcknowledge>(new RequestRefreshConversation { IdConversation = idCnv })).ErrorType);

        Assert.True((await a.Request<ResponseAcknowledge>(new RequestSendChatMessageToConversation { IdConversation = idCnv, Message = "agenda" })).Success);
        // Waits until b has the message, so the conversation holds a message on both sides before
        // a deletes it.
        await b.WaitFor<ResponseMyMessages, ChatMessage>(r => r.Messages.FirstOrDefault(m => m.Message == "agenda" && m.IdConversation == idCnv));
        // The deletion applies to the requesting user only: the conversation and its messages
        // vanish from a's lists, while b still lists the conversation.
        Assert.True((await a.Request<ResponseAcknowledge>(new RequestDeleteChat { ConversationIds = { idCnv } })).Success);
        Assert.DoesNotContain((await a.Request<ResponseMyChatParties>(new RequestMyChatParties { Count = 50 })).Participants, p => p.IdConversation == idCnv);
        Assert.Empty((await a.Request<ResponseMyMessages>(new RequestGetMyLastMessages { IdConversation = idCnv, Count = 10 })).Messages);
        Assert.Contains((await b.Request<ResponseMyChatParties>(new RequestMyChatParties { Count = 50 })).Participants, p => p.IdConversation == idCnv);
    }

    [Fact]
    public async Task MakersPrivateNameIsKeptAndLastMessagesByPartyAreTheNewest()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await ChatSwitch.On(a);

        // The maker's private name comes back in the answer alongside the public name.
        var made = await a.Request<ResponseConversationInfo>(new RequestCreateConversation { Party = b.Number, PublicName = "shared", PrivateName = "mine" });
        Assert.Equal("mine", made.Conversation.PrivateName);

        foreach (var text in new[] { "older", "newer" })
        {
            Assert.True((await a.Request<ResponseAcknowledge>(new RequestSendChatMessage { Message = text, Recipients = { new ChatRecipient { ExtNumber = b.Number } } })).Success);
            // Each message is awaited on b's side before the next is sent, which fixes their order
            // so "newer" is the latest.
            await b.Message(text);
        }
        // Asked by party with Count 1, only the newest message of the pair comes back.
        var last = await a.Request<ResponseMyMessages>(new RequestGetMyLastMessages { Party = b.Number, Count = 1 });
        Assert.Equal("newer", Assert.Single(last.Messages).Message);
    }

    [Fact]
    public async Task ConversationAskedForManyTimesAtOnceIsMadeOnce()
    {
        await using var a = await ChatClient.New();
        await using var b = await ChatClient.New();
        await using var c = await ChatClient.New();
        await ChatSwitch.On(a);

        // Four identical create requests for the same two parties, joined by a colon in Party, are
        // started together and only then awaited as a group.
        var answers = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => a.Request<ResponseConversationInfo>(new RequestCreateConversation { Party = $"{b.Number}:{c.Number}", PublicName = "at once" })));
        // All four answers name one conversation id, and exactly one answer reports it as new.
        Assert.Single(answers.Select(r => r.Conversation.IdConversation).Distinct());
        Assert.Single(answers, r => r.IsNew == true);
    }
}
