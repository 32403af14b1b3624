/*
 * Sends one SIP INVITE with an SDP body over UDP to a detector and compares checksums in both
 * directions. Test reads X-CSREQ from the reply as the checksum of the request as it arrived, and
 * X-CSRESP as the checksum of the reply as it left. It compares these with CRCs computed here over
 * the text sent and over the reply as received, minus those two headers. A rewrite in either
 * direction therefore shows up as a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Services.FirewallChecker;

internal class SipClient {
    private readonly IPAddress iface;
    private readonly IPEndPoint sipendp, rtpendp;

    public SipClient(IPAddress iface, IPEndPoint sipendp, IPEndPoint rtpendp) {
        this.iface = iface;
        this.sipendp = sipendp;
        this.rtpendp = rtpendp;
    }

    private static readonly string CRLF = "\r\n";
    /// <summary>
    /// Shared by all instances and incremented for each INVITE; it starts from the low 12 bits of
    /// the current ticks, so between 0 and 4095.
    /// </summary>
    private static long cseq = DateTime.Now.Ticks & 0xfff;

    private Message MakeInvite(IPEndPoint? target) {
        // Returns six hex digits, appended to the branch, tag and Call-ID so that each INVITE gets
        // fresh identifiers.
        var tag = () => Random.Shared.Next(0x1, 0xffffff).ToString("x6");
        string toUser = "0123456";
        string toUri = $"sip:{toUser}@{target}";
        string fromUser = "6543210";
        string fromUri = $"sip:{fromUser}@{sipendp}";
        string title = $"INVITE {toUri} SIP/2.0";
        Message.Headers headers = new() {
            { "Via", $"SIP/2.0/UDP {sipendp};branch=z9hG4bK109834ce46bc13d0e58709eb{tag()};rport" },
            { "Max-Forwards", "70" },
            { "Contact", $"<{fromUri}>" },
            { "To", $"<{toUri}>" },
            { "From", $"<{fromUri}>;tag=2304ce4a8c{tag()}" },
            { "Call-ID", $"4ce46bc1-a2e2411ad49554-ce45c19{tag()}" },
            { "CSeq", $"{++cseq} INVITE" },
            { "Allow", "INVITE, ACK, CANCEL, OPTIONS, BYE, REGISTER, SUBSCRIBE, NOTIFY, REFER, INFO, MESSAGE" },
            { "Content-Type", "application/sdp" },
            { "Supported", "replaces" },
            { "User-Agent", "BRIVOLIA SIP-ALG detector client 1.0" }
        };
        return new(title, headers, MakeSdp());
    }

    /// <summary>
    /// The SDP advertises one audio stream at the RTP endpoint's address and port, so a rewrite of
    /// those in the body also changes the request checksum.
    /// </summary>
    private string MakeSdp() {
        long version = DateTime.Now.Ticks / 1024;
        return (
            "v=0" + CRLF +
            $"o=- {version} {version} IN IP4 {rtpendp.Address}" + CRLF +
            "s=-" + CRLF +
            "t=0 0" + CRLF +
            $"c=IN IP4 {rtpendp.Address}" + CRLF +
            $"m=audio {rtpendp.Port} RTP/AVP 0" + CRLF +
            "a=rtpmap:0 PCMU/8000" + CRLF
        );
    }

    private static async Task<string> Receive(UdpClient udp, IPEndPoint source, TimeSpan timeout)
    {
        Stopwatch elapsed = Stopwatch.StartNew();

        // Datagrams from any other endpoint are dropped and waiting resumes with the time still
        // left; only a reply from source within the timeout ends the loop.
        for(TimeSpan left = timeout - elapsed.Elapsed; left > TimeSpan.Zero; left = timeout - elapsed.Elapsed) {
            using CancellationTokenSource cts = new(left);
            Task<UdpReceiveResult> accept = udp.ReceiveAsync(cts.Token).AsTask();
            if(await Task.WhenAny(accept) == accept && !accept.IsCanceled) {
                if(accept.Exception != null) {
                    throw accept.Exception.InnerException!;
                }
                UdpReceiveResult result = accept.Result;
                if(result.RemoteEndPoint.Equals(source)) {
                    return Encoding.ASCII.GetString(accept.Result.Buffer);
                }
            }
        }
        throw new TimeoutException();
    }

    private async Task<string> Send(IPEndPoint target, string _request) {
        byte[] request = Encoding.ASCII.GetBytes(_request);
        using UdpClient udp = new(new IPEndPoint(this.iface, sipendp.Port));
        // Five attempts with receive timeouts of 1, 2, 4, 8 and 16 seconds, resending the request
        // each time, and each send must finish within 3 seconds; if all five time out, a
        // TimeoutException follows.
        for(int timeout = 1; timeout <= 16; timeout *= 2) {
            try {
                Task<int> send = udp.SendAsync(request, request.Length, target);
                if(await Task.WhenAny(send, Task.Delay(3000)) != send) {
                    throw new SocketException();
                }
                return await Receive(udp, target, new(0, 0, timeout));
            } catch(AggregateException) {
                throw new SocketException();
            } catch(TimeoutException) {}
        }
        throw new TimeoutException();
    }

    private static bool IsHex(char c) {
        return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
    }
    
    private static uint ReadChecksum(string value) {
        // Parses only the leading hex digits, so 1a2b3c4d followed by other text gives 0x1a2b3c4d.
        return Convert.ToUInt32(new string(value.TakeWhile(IsHex).ToArray()), 16);
    }

    public class Result {
        public Checksum request, response;

        public bool match => request.match && response.match;

        public struct Checksum {
            public long sent, received;
            public readonly bool match => sent == received;
        }
    }

    private async Task<Result> Test(IPEndPoint? target, Message request) {
        Result result = new();
        string text = request.ToString();
        result.request.sent = Crc32.Calc(Encoding.ASCII.GetBytes(text));
        Message response = Message.Parse(await Send(target, text));
        result.request.received = SipClient.ReadChecksum(response.headers["X-CSREQ"]);
        result.response.sent = SipClient.ReadChecksum(response.headers["X-CSRESP"]);
        response.headers.Remove("X-CSREQ");
        response.headers.Remove("X-CSRESP");
        // The reply is serialized again from its parsed parts, so this CRC covers the title, the
        // remaining headers in received order, and the body.
        result.response.received = Crc32.Calc(Encoding.ASCII.GetBytes(response.ToString()));
        return result;
    }

    public async Task<Result> TestInvite(IPEndPoint target) {
        return await this.Test(target, this.MakeInvite(target));
    }
}
