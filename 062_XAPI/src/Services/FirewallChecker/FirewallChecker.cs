/*
 * Builds and runs a firewall self-test for the phone system. The constructor reads the
 * configuration into resolvers for the STUN and SIP-ALG detector hosts and builds a test tree. The
 * tree is a parallel sequence of a call-manager test (the SIP port plus an optional SIP-ALG check)
 * and, when media ranges exist, a media-server test of ports. Test first resolves the remote hosts
 * into the shared Environment, then sets the query processor, initialises the tree against one
 * shared Log and runs it. Every network query from any test goes through Process.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using _BRIVOLIA.ServiceManager;
using ConfigurationManagementModel;
using SOLLAVEX.Configuration;
using GenericUtilsNet;
using ExtensionUtils;
using TelvoRa.STUN;

namespace XAPI.Services.FirewallChecker
{
    public class FirewallChecker
    {
        /// <summary>
        /// Set by Test before the tree runs, because Process gets only the query and needs the
        /// token for waiting and delays.
        /// </summary>
        private CancellationToken tokcancel;
        private readonly IPhoneSystem _phoneSystem;

        /// <summary>
        /// Returns a deep copy of the live log, so readers get a snapshot while tests keep adding
        /// steps.
        /// </summary>
        public Log log
        {
            get { return new Log(_log); }
        }

        private static int LoadSipConfig(IPhoneSystem root)
        {
            return root.GetProperty<int>(ParameterDefinitions.SipPort);
        }

        private static Uri LoadAlgConfig(IPhoneSystem root)
        {
            // Missing parameters fall back to the built-in detector host and 5060; if the port
            // text is not a number, TryParse leaves port at 0.
            string host = GetParamValue(root, "SIPALG_DETECTOR_HOST", "sip-alg-detector.example");
            int port; int.TryParse(GetParamValue(root, "SIPALG_DETECTOR_PORT", "5060"), out port);

            return new UriBuilder("udp", host, port).Uri;
        }

        private int GetPort()
        {
            return _phoneSystem.GetParameter<int>(ParameterDefinitions.TunneClientListenlPort);
        }

        /// <summary>
        /// Picks a window of at most width ports inside [from, to], counted from the start for a
        /// non-negative shift and from the end for a negative one. For 9000..9999 with shift -400
        /// and width 400 the start is 9999-400+1 = 9600 and the end 9999; with shift 0 it is
        /// 9000..9399. A start past to gives the empty pair (0, -1), whose start exceeds its end.
        /// </summary>
        private static (int from, int to) MakeSubrange(int from, int to, int shift, int width)
        {
            int subrange_from = shift < 0 ? to + shift + 1 : from + shift;

            if (subrange_from <= to)
            {
                if (subrange_from < from)
                    subrange_from = from;

                int subrange_to = subrange_from + width - 1;

                if (subrange_to > to)
                    subrange_to = to;

                return (subrange_from, subrange_to);
            }

            return (0, -1);
        }

        private static Range[] LoadMediaConfig(IPhoneSystem root)
        {
            // Each entry is the first-port parameter, the last-port parameter, the shift and the
            // width: the first 400 external ports and the last 400 WebRTC ports.
            var define_ranges = new[]
            {
                (   "FIRSTEXTPORT",
                    "LASTEXTPORT",
                    0,
                    400
                ),
                (   "WEBRTC_WRTC_FIRST_PORT",
                    "WEBRTC_WRTC_LAST_PORT",
                    -400,
                    400
                ),
            };

            var ranges = new List<Range>();
            foreach (var defrange in define_ranges)
            {
                int.TryParse(root.GetParameterValue(defrange.Item1), out int from);
                int.TryParse(root.GetParameterValue(defrange.Item2), out int to);
                // Values that fail to parse become 0, so a missing or inverted range is skipped.
                if (from <= 0 || from > to)
                    continue;

                var subrange = MakeSubrange(from, to, defrange.Item3, defrange.Item4);
                if (subrange.Item1 > subrange.Item2)
                    continue;

                // EVEN striping moves odd bounds inward, so 9600..9999 becomes 9600..9998 and only
                // even ports are tested.
                ranges.Add(new Range(subrange.Item1, subrange.Item2, Range.Striping.EVEN));
            }
            return ranges.ToArray();
        }

        private static Uri[] LoadStunConfig(IPhoneSystem root)
        {
            var stun_params = new[]
            {
                Tuple.Create(ParameterDefinitions.StunServer, ParameterDefinitions.StunPort),
                Tuple.Create(ParameterDefinitions.SecondStunServer, ParameterDefinitions.SecondStunPort),
                Tuple.Create(ParameterDefinitions.ThirdStunServer, ParameterDefinitions.ThirdStunPort)
            };
            // One URI per STUN slot, always three; a slot missing its host or port uses the
            // parameter's default host on 3478, the standard STUN port.
            var stun_uris = new Uri[stun_params.Length];
            for (int i = 0; i < stun_uris.Length; i++)
            {
                string host = GetParamValue(root, stun_params[i].Item1, String.Empty);
                string port = GetParamValue(root, stun_params[i].Item2, String.Empty);
                if (!String.IsNullOrEmpty(host) && !String.IsNullOrEmpty(port))
                    stun_uris[i] = new UriBuilder("udp", host, int.Parse(port)).Uri;
                else
                    stun_uris[i] = new UriBuilder("udp", stun_params[i].Item1.DefaultValue, 3478).Uri;
            }

            return stun_uris;
        }

        private readonly Environment env = new Environment(null);
        private readonly Resolver resolver_stun;
        private readonly Resolver resolver_sipalg;
        /// <summary>
        /// Caps concurrent queries in Process at eight, however many port tests run in parallel.
        /// </summary>
        private readonly SemaphoreSlim limiter = new SemaphoreSlim(8);
        private readonly SequenceTest main;
        private readonly Log _log = new Log(null, Log.Status.OPEN);

        public FirewallChecker(IServiceManager svcmgr, IPhoneSystem phoneSystem)
        {
            _phoneSystem = phoneSystem;
            env.svcmgr = svcmgr;
            resolver_stun = new Resolver(LoadStunConfig(_phoneSystem));
            resolver_sipalg = new Resolver(LoadAlgConfig(_phoneSystem));
            main = CreateTests();
        }

        private static string GetParamValue(IPhoneSystem ps, StringParameterObj paramObj, string defValue)
        {
            return ps.GetParameterValue(paramObj.Name) ?? defValue;
        }

        private static string GetParamValue(IPhoneSystem ps, string prmName, string defValue)
        {
            return ps.GetParameterValue(prmName) ?? defValue;
        }

        /// <summary>
        /// Returns null when the property is not an IP address; CreateTests then builds no tests.
        /// </summary>
        private IPAddress ReadIpAddress(StringParameterObj param)
        {
            IPAddress.TryParse(_phoneSystem.GetProperty<string>(param), out IPAddress iface);
            return iface;
        }

        private IPAddress GetExtInterface()
        {
            return ReadIpAddress(ParameterDefinitions.CMExtInterface);
        }

        /// <summary>
        /// With a static IP the configured public address is used, otherwise the one resolved by
        /// STUN.
        /// </summary>
        private IPAddress GetExtAddress()
        {
            return ReadIpAddress(
                CustomProperties.IsStaticIP(this._phoneSystem)
                ? ParameterDefinitions.DefaultConfiguredPublicIP
                : ParameterDefinitions.StunResolvedPublicIP
            );
        }

        /// <summary>
        /// The port test binds the local interface, while the SIP-ALG check gets the external
        /// endpoints. The steps run in order and all must pass; without DEPENDENT a failed SIP-ALG
        /// check still lets the STUN test run.
        /// </summary>
        private ServiceTest CreateSipTest(IPAddress iface, IPEndPoint sipendp, IPEndPoint rtpendp)
        {
            var e = new Environment(env);
            var test_port = new PortTest(new IPEndPoint(iface, sipendp.Port), e);
            var test_stun = new StunTest(e, test_port);
            var test_graw_sipalg = new SequenceTest(SequenceTest.Mode.DEFAULT);

            // check for sip-alg only if media ports are configured
            if (rtpendp != null)
                test_graw_sipalg.Add(new SipalgTest(iface, sipendp, rtpendp, env));

            test_graw_sipalg.Add(test_stun);

            return new ServiceTest(ServiceInfo.CallManager, test_graw_sipalg, env);
        }

        /// <summary>
        /// Tests the tunnel client listen port, then each media subrange in order; all must pass,
        /// and every step runs even after an earlier failure.
        /// </summary>
        private ServiceTest CreateMediaTest(IPAddress address, Range[] ranges)
        {
            var e = new Environment(env);
            var test_stun = new SequenceTest(SequenceTest.Mode.DEFAULT);
            test_stun.Add(new PortTest(new IPEndPoint(address, GetPort()), e));
            foreach (var range in ranges)
            {
                test_stun.Add(new PortRangeTest(address, range, e));
            }
            var test_graw = new StunTest(e, test_stun);

            return new ServiceTest(ServiceInfo.MediaServer, test_graw, env);
        }

        private SequenceTest CreateTests()
        {
            var iface = GetExtInterface();
            var extaddr = GetExtAddress();

            if (iface == null || extaddr == null)
                return null;

            var ranges = LoadMediaConfig(_phoneSystem);
            var sipendp = new IPEndPoint(extaddr, LoadSipConfig(_phoneSystem));
            // The SIP-ALG check uses the first media port, which EVEN striping makes even; with no
            // media ranges the check is not built.
            var rtpendp = ranges.Length > 0 ? new IPEndPoint(extaddr, ranges[0].from) : null;

            var main = new SequenceTest(SequenceTest.Mode.PARALLEL);
            main.Add(CreateSipTest(iface, sipendp, rtpendp));
            if (ranges.Length > 0)
                main.Add(CreateMediaTest(iface, ranges));

            return main;
        }

        /// <summary>
        /// Runs the STUN resolver and then the SIP-ALG resolver, each logging its lookups into the
        /// shared log, and succeeds if either finds addresses. Only a resolver that succeeded
        /// writes into env, so with no STUN host resolved env.stuns stays null and port tests
        /// report not reachable.
        /// </summary>
        public async Task<bool> Resolve(CancellationToken tokcancel)
        {
            bool ok = false;

            resolver_stun.Init(_log);
            resolver_sipalg.Init(_log);

            if (await resolver_stun.Perform(tokcancel))
            {
                env.stuns = new SinglePass<IPEndPoint>(resolver_stun.result, 50, 10);
                ok = true;
            }
            if (await resolver_sipalg.Perform(tokcancel))
            {
                env.sipalgdet = resolver_sipalg.result[0];
                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Resolution runs before the check on main, so unresolved hosts are reported even when the
        /// interface is also undefined. The token and query processor must be set before Init and
        /// Perform, because every query in the tree goes through Process.
        /// </summary>
        public async Task Test(CancellationToken tokcancel)
        {
            if (!await Resolve(tokcancel))
            {
                lock (_log) { _log.Close(new TestResolution("no remote hosts resolved")); }
                return;
            }
            if (main == null)
            {
                lock (_log) { _log.Close(new TestResolution("ExtInterface or ExtIpAddress is not defined")); }
                return;
            }

            this.tokcancel = tokcancel;
            env.queryproc = Process;

            main.Init(_log);

            bool result = await main.Perform(tokcancel);

            lock (_log)
            {
                // A cancelled run closes the log with no resolution, unlike a completed failure.
                if (tokcancel.IsCancellationRequested)
                {
                    _log.Close();
                    return;
                }

                _log.Close(new TestResolution(result));
            }
        }

        /// <summary>
        /// Takes a limiter slot, then polls the query every 100 ms until it fails or finishes. If
        /// WaitAsync is cancelled no slot was taken, so it stays outside the try; once a slot is
        /// taken, finally returns it even when the delay is cancelled. Returns true only for a
        /// query that finished without failing.
        /// </summary>
        private async Task<bool> Process(Query query)
        {
            await limiter.WaitAsync(tokcancel);
            try
            {
                query.Process();
                while (!query.IsFailed && !query.IsFinished)
                {
                    await Task.Delay(100, tokcancel);
                    query.Process();
                }
            }
            finally
            {
                limiter.Release();
            }

            return !query.IsFailed;
        }
    }
}
