/*
 * Reports whether something between this host and a detector rewrites SIP traffic. Init opens a
 * log entry. Perform hands the exchange to the nested Inviter, which runs one test INVITE through
 * SipClient and keeps its checksum Result, and then closes the entry with a summary built by
 * Print.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace XAPI.Services.FirewallChecker;

internal class SipalgTest : Test {
    private Log? log;
    private readonly Inviter inviter;
    private readonly Environment env;

    public SipalgTest(IPAddress iface, IPEndPoint sipendp, IPEndPoint rtpendp, Environment env) {
        this.inviter = new Inviter(iface, sipendp, rtpendp, env);
        this.env = env;
    }

    public void Init(Log log) {
        lock(log) this.log = log.Add("detecting SIP ALG", Log.Status.OPEN);
    }

    /// <summary>
    /// Yields "not detected" when both checksums match; otherwise it names each mismatched
    /// direction in hex, for example detected (sent 0000abcd ≠ 0000abce, received 12345678 ≠
    /// 12345679).
    /// </summary>
    private static string Print(SipClient.Result? res) {
        StringBuilder builder = new();
        builder.Append(res.match ? "not detected" : "detected");
        if(!res.match) {
            void cs(SipClient.Result.Checksum cs)
            {
                builder.AppendFormat("{0:x8} ≠ {1:x8}", cs.sent, cs.received);
            }
            builder.Append(" (");
            if(!res.request.match) {
                builder.Append("sent "); cs(res.request);
                if(!res.response.match) {
                    builder.Append(", ");
                }
            }
            if(!res.response.match) {
                builder.Append("received "); cs(res.response);
            }
            builder.Append(')');
        }
        return builder.ToString();
    }

    public async Task<bool> Perform(CancellationToken token) {
        // Without a detector endpoint in the shared environment no request is sent and the test
        // fails.
        if(this.env.sipalgdet == null) {
            lock(log) log.Close(new("not reachable"));
            return false;
        }
        this.inviter.Init(log);
        bool ok = await this.inviter.Perform(token);
        SipClient.Result? res = this.inviter.result;
        // The entry succeeds only when the exchange completed and both directions matched; when
        // the exchange failed, no detail text is attached.
        lock(log) log.Close(new(ok && res.match, ok ? Print(res) : null));
        return ok;
    }

    private class Inviter : Test
    {
        private readonly IPAddress iface;
        private readonly IPEndPoint sipendp, rtpendp;
        private readonly Environment env;
        private SipClient.Result? _result;

        public Inviter(IPAddress iface, IPEndPoint sipendp, IPEndPoint rtpendp, Environment env) {
            this.iface = iface;
            this.sipendp = sipendp;
            this.rtpendp = rtpendp;
            this.env = env;
        }

        public void Init(Log log) {}

        /// <summary>
        /// Any failure to send, receive or parse the exchange becomes false rather than an
        /// exception, and result stays unset.
        /// </summary>
        public async Task<bool> Perform(CancellationToken token) {
            try {
                SipClient client = new(iface, sipendp, rtpendp);
                this._result = await client.TestInvite(this.env.sipalgdet!);
            } catch(System.Net.Sockets.SocketException) {
                return false;
            } catch(TimeoutException) {
                return false;
            } catch(Exception) {
                return false;
            }
            return true;
        }

        public SipClient.Result? result => this._result;
    }
}
