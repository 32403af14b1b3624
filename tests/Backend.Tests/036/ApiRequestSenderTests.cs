/*
 * Tests the static ApiRequestSender directly against a RouterListener or a bare TCP listener that
 * never answers. Send takes a command, a reply parser and a cancellation source, and reports how
 * the request ended through the reply's Result, HttpResultCode, HttpError and parsed Reply. The
 * cases cover a parsed 200 reply, another status, a parse failure, a refused connection, an
 * unsupported method, the 30-second timeout and an already-cancelled source. Because UserAgent and
 * Stop are static, the constructor sets the agent for each test and one Stop aborts every pending
 * Send.
 */
using System.Net;
using System.Net.Sockets;
using McuRouter;
using WMClasses;
using Xunit;

namespace Backend.Tests.Part036;

public class ApiRequestSenderTests
{
    // the sender's user agent is set by the queue before any request is sent
    public ApiRequestSenderTests() => ApiRequestSender.UserAgent = "bridge-test/2.0";

    [Fact]
    public async Task Send_PostsTheBodyWithTheUserAgent_AndParsesA200Reply()
    {
        // The router answers with a JSON body carrying result, challenge and maximum participants.
        using var router = new RouterListener { Answer = _ => (200, "{\"result\":true,\"challenge\":\"c1\",\"maxparticipants\":25}") };
        var parser = new SetPbxParser();

        var reply = await ApiRequestSender.Send(new TestCommand(router.Url + "manager/setpbxparameters", body: "{\"fqdn\":\"pbx.test.local\"}",
            type: ApiCommandType.SetPbxParameters), parser, new CancellationTokenSource());

        Assert.True(reply.Result);
        // SetPbxParser turns SetPbxParameters commands into JSetPbxParametersReply, which exposes
        // the challenge and participant limit.
        var set = Assert.IsType<JSetPbxParametersReply>(reply.Reply);
        Assert.Equal("c1", set.Challenge);
        Assert.Equal(25, set.MaxParticipants);
        Assert.Equal("bridge-test/2.0", router.Requests.Single().Agent);
        Assert.Equal("{\"fqdn\":\"pbx.test.local\"}", router.Requests.Single().Body);
    }

    [Fact]
    public async Task Send_OtherStatusIsAnHttpErrorNotParsed_AndAParserFaultIsTheReplyError()
    {
        // /gone answers 404 with a body that says success; every other path answers 200 with a
        // body that is not JSON.
        using var router = new RouterListener { Answer = path => path == "/gone" ? (404, "{\"result\":true}") : (200, "not json") };
        var parser = new TestReplyParser();

        var missing = await ApiRequestSender.Send(new TestCommand(router.Url + "gone"), parser, new CancellationTokenSource());
        var garbled = await ApiRequestSender.Send(new TestCommand(router.Url + "bad"), parser, new CancellationTokenSource());

        // Result stays false despite the 404 body's "result":true, because bodies of non-200
        // answers are not parsed.
        Assert.False(missing.Result);
        Assert.Equal(HttpStatusCode.NotFound, missing.HttpResultCode);
        Assert.Equal("Not Found", missing.HttpError);
        Assert.False(garbled.Result);
        // A parse failure leaves HttpError null and puts the parser's own message into Reply.Error
        // instead of the generic text.
        Assert.Null(garbled.HttpError);
        Assert.False(string.IsNullOrEmpty(garbled.Reply.Error));
        Assert.NotEqual("Generic Error", garbled.Reply.Error);
    }

    [Fact]
    public async Task Send_RefusedConnectionAndUnsupportedMethodComeBackAsHttpError()
    {
        // FreePort gives a port with no listener, so the connection is refused.
        var refused = await ApiRequestSender.Send(new TestCommand($"http://127.0.0.1:{Part021.SmtpSink.FreePort()}/x"),
            new TestReplyParser(), new CancellationTokenSource());
        // The PUT is rejected by its method alone, as the HttpError below shows, even though port
        // 1 is in the URL.
        var put = await ApiRequestSender.Send(new TestCommand("http://127.0.0.1:1/x", method: HttpMethod.Put),
            new TestReplyParser(), new CancellationTokenSource());

        Assert.False(refused.Result);
        Assert.Contains("refused", refused.HttpError, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Invalid Http Method: PUT", put.HttpError);
    }

    [Fact]
    public async Task Send_RouterNotAnsweringTimesOutAfter30Seconds_AndStopAbortsAtOnce()
    {
        // The listener accepts connections but never reads or answers, so a request waits until
        // timeout or Stop.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/manager/meetingupdate";

        var started = DateTime.UtcNow;
        var timedOut = await ApiRequestSender.Send(new TestCommand(url), new TestReplyParser(), new CancellationTokenSource());
        Assert.Equal("API Request Timeout", timedOut.HttpError);
        // The window of 29–40 seconds brackets the 30-second timeout.
        Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 29, 40);

        var pending = ApiRequestSender.Send(new TestCommand(url), new TestReplyParser(), new CancellationTokenSource());
        // Waiting 500 ms lets the request get in flight before Stop.
        await Task.Delay(500);
        ApiRequestSender.Stop();
        var aborted = await pending.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("API Request Aborted", aborted.HttpError);
    }

    [Fact]
    public async Task Send_TwoQueuesSendingAtOnce_StopAbortsBoth()
    {
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/manager/meetingupdate";

        // Two concurrent Sends, standing for two queues, must both end with the abort error from a
        // single Stop.
        var first = ApiRequestSender.Send(new TestCommand(url), new TestReplyParser(), new CancellationTokenSource());
        var second = ApiRequestSender.Send(new TestCommand(url), new TestReplyParser(), new CancellationTokenSource());
        await Task.Delay(500);
        ApiRequestSender.Stop();

        var replies = await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(5));
        Assert.All(replies, r => Assert.Equal("API Request Aborted", r.HttpError));
    }

    [Fact]
    public async Task Send_WithTheQueueTokenAlreadyCancelled_LeavesLaterRequestsWorking()
    {
        using var router = new RouterListener { Answer = _ => (200, "{\"result\":true}") };
        // The source is cancelled before the first Send; that reply is not checked.
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        await ApiRequestSender.Send(new TestCommand(router.Url + "first"), new TestReplyParser(), cancelled);
        var next = await ApiRequestSender.Send(new TestCommand(router.Url + "next"), new TestReplyParser(), new CancellationTokenSource());

        // A later Send with a fresh source still succeeds, so the cancelled one did not affect the
        // sender's shared state.
        Assert.Null(next.HttpError);
        Assert.True(next.Result);
    }

    /// <summary>Picks the set-parameters reply view, as 008's parser does.</summary>
    private sealed class SetPbxParser : ApiReplyParser
    {
        /// <summary>
        /// Returns the set-parameters view only for SetPbxParameters commands and the plain JReply
        /// for all others.
        /// </summary>
        public override JReply Parse(ApiReply apiReply, ApiCommand cmd, HttpStatusCode httpResultCode, string httpResultMessage, string content) =>
            cmd.Command == ApiCommandType.SetPbxParameters ? new JSetPbxParametersReply(content) : new JReply(content);
    }
}
