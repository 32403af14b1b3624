/*
 * Runs the nested test with a socket processor registered for STUN binding responses. The
 * processor is published on the shared environment while the nested test runs and is disposed when
 * that test returns or throws; Init passes the log straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelvoRa.STUN;
using TelvoRa.Udp;

namespace XAPI.Services.FirewallChecker;

internal class StunTest : Test {
    public readonly Test nested;
    public readonly Environment env;

    public StunTest(Environment env, Test nested) {
        this.nested = nested;
        this.env = env;
    }

    public void Init(Log log) {
        this.nested.Init(log);
    }

    public async Task<bool> Perform(CancellationToken tokcancel) {
        using(SocketProcessor sockproc = new()) {
            sockproc.RegisterPacket<BindResp>();
            this.env.sockproc = sockproc;
            return await this.nested.Perform(tokcancel);
        }
    }
}
