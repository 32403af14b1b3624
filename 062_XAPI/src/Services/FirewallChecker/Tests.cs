/*
 * Implements the tests the checker runs as a tree. Each test follows one pattern: Init attaches it
 * to a parent Log, usually by adding its own child step, and Perform runs it and closes that step;
 * Perform returns false if Init was never called. SequenceTest combines children in order or in
 * parallel, PortRangeTest expands a range into parallel PortTests, and Resolver turns host URIs
 * into endpoints. Network work goes through the environment's query processor, and a cancellation
 * closes a step as canceled and rethrows.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using Quartz.Util;
using _BRIVOLIA.ServiceManager;
using TelvoRa.STUN;

using TcpPortInfo = Sollavex.Win32.Helper.PortOwnerInfo;

namespace XAPI.Services.FirewallChecker
{
    class Resolver : Test
    {
        private readonly Uri[] uris;

        public IPEndPoint[] result { get; private set; }

        private Log log;

        public Resolver(params Uri[] uris)
        {
            this.uris = uris;
        }

        public void Init(Log log)
        {
            this.log = log;
        }

        /// <summary>
        /// Resolves every URI under its own log step and merges the endpoints into a set, so a host
        /// listed twice adds each endpoint once. Succeeds only when at least one endpoint was
        /// found.
        /// </summary>
        public async Task<bool> Perform(CancellationToken tokcancel)
        {
            if (log == null)
                return false;

            var addresses = new HashSet<IPEndPoint>();
            foreach (var uri in uris)
            {
                var resolved = await Resolve(uri, log.Add(new ResolveDnsDescr(uri.Host)));
                if (resolved != null)
                    foreach (var addrport in resolved)
                        addresses.Add(addrport);
            }

            if (addresses.Count > 0)
            {
                result = addresses.ToArray();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A DNS name expands to every returned address with the URI's port, an IP literal gives
        /// one endpoint, and any other host type gives null.
        /// </summary>
        private static async Task<IPEndPoint[]> Resolve(Uri uri)
        {
            IPEndPoint[] AddressPorts = null;
            
            switch (uri.HostNameType)
            {
                case UriHostNameType.Dns:
                {
                    var addresses = await Dns.GetHostAddressesAsync(uri.Host);
                    AddressPorts = new IPEndPoint[addresses.Length];
                    for (int i = 0; i < AddressPorts.Length; i++)
                        AddressPorts[i] = new IPEndPoint(addresses[i], uri.Port);
                    break;
                }
                case UriHostNameType.IPv4:
                case UriHostNameType.IPv6:
                {
                    if (System.Net.IPAddress.TryParse(uri.Host, out IPAddress address))
                        AddressPorts = new[] { new IPEndPoint(address, uri.Port) };

                    break;
                }
            }

            return AddressPorts;
        }
            
        private static async Task<IPEndPoint[]> Resolve(Uri uri, Log log)
        {
            IPEndPoint[] result = null;

            try
            {
                result = await Resolve(uri);
            }
            catch (SocketException) {}

            lock (log) { log.Close(new TestResolution(result != null)); }

            return result;
        }
    }

    class PortRangeTest : SequenceTest
    {
        private Range ports;

        /// <summary>
        /// Striped ranges step by two because the Range constructor already aligned both bounds:
        /// 9600..9998 EVEN gives 200 PortTests, which run in parallel.
        /// </summary>
        public PortRangeTest(IPAddress address, Range ports, Environment env)
                : base(Mode.PARALLEL)
        {
            this.ports = ports;
            int step = ports.striped ? 2 : 1;
            for (int port = ports.from; port <= ports.to; port += step)
                Add(new PortTest(new IPEndPoint(address, port), env));
        }

        /// <summary>
        /// Adds a "testing ports" step and passes it to the base, so every port step nests under it
        /// and not under the caller's log.
        /// </summary>
        public override void Init(Log log)
        {
            lock (log)
            {
                this.log = log.Add("testing ports "+this.ports, Log.Status.OPEN);
            }

            base.Init(this.log);
        }

        public override async Task<bool> Perform(CancellationToken tokcancel)
        {
            if (log == null)
                return false;

            try
            {
                var r = await base.Perform(tokcancel);
                lock (log) { log.Close(new TestResolution(r)); }
                return r;
            }
            catch (OperationCanceledException)
            {
                lock (log) { log.Close(new TestResolution("canceled")); }
                throw;
            }
        }
    }

    class PortTest : Test
    {
        private readonly Environment env;
        private readonly IPEndPoint local;

        private Log log;

        public PortTest(IPEndPoint local, Environment env)
        {
            this.env = env;
            this.local = local;
        }

        public void Init(Log log)
        {
            this.log = log.Add(new TestPortDescr(local.Port), Log.Status.OPEN);
        }

        /// <summary>
        /// The occupation check runs first, and the mapping check runs only if no local process
        /// holds the port. The occupation check closes the step only when it fails, and the mapping
        /// check always closes it, so a normal return closes the step once.
        /// </summary>
        public async Task<bool> Perform(CancellationToken tokcancel)
        {
            if (log == null)
                return false;

            try
            {
                var result = TestOccupation(local.Port, log);
                if (result)
                    result = await TestMapping(local, log);

                return result;
            }
            catch (OperationCanceledException)
            {
                lock (log) { log.Close(new TestResolution("canceled")); }
                throw;
            }
        }

        /// <summary>
        /// Tries the STUN servers from the shared iterator one at a time until a reachability query
        /// succeeds; a null remote means none succeeded. The NAT must keep the local port, so if
        /// the server sees 5061 for local port 5060 the test fails. The full-cone test runs only
        /// when the server reports two addresses; otherwise the test fails as unsupported.
        /// </summary>
        private async Task<bool> TestMapping(IPEndPoint local, Log log)
        {
            string error = null;
            var query = new Query(env.sockproc);

            if (env.stuns != null)
            {
                using (var iter = env.stuns.Current())
                {
                    IPEndPoint remote = iter.Get();

                    while (remote != null)
                    {
                        query.Init(local, remote);
                        query.ReachableTest();
                        if (await env.queryproc(query))
                            break;

                        remote = iter.Move();
                    }

                    if (remote == null)
                    {
                        error = "not reachable";
                    }
                    else if (query.SeenAs.Port != local.Port)
                    {
                        error = "Mapping does not match " + local.Port + ". Mapping is " + query.SeenAs.Port + ".";
                    }
                    else if (query.TwoAddresses)
                    {
                        query.FullConeTest();
                        if (!await env.queryproc(query))
                            error = "full cone test failed";
                    }
                    else
                    {
                        error = "full cone test not supported";
                    }
                }
            }
            else
            {
                error = "not reachable";
            }

            bool success = error == null;
            lock (log) { log.Close(new TestResolution(success, success ? null : error)); }

            return success;
        }

        /// <summary>
        /// Checks only on Windows, by scanning the UDP owner table for the port and listing each
        /// owner as 'name':pid; on other platforms the port always counts as free. Closes the step
        /// only when the port is taken.
        /// </summary>
        private static bool TestOccupation(int port, Log log)
        {
            string owners = "";
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var tcpports_info = Sollavex.Win32.Helper.GetOwnersUdpTable();
                if (tcpports_info != null)
                {
                    foreach (var info in tcpports_info)
                    {
                        if (info.mLocalBinding.Port != port)
                            continue;

                        var owner = info.mOwningProcess;
                        if (owners.Length > 0) owners += ", ";
                        owners += "'" + owner.ProcessName + "':" + owner.Id;
                    }
                }
            }

            bool empty = (owners.Length == 0);
            if (!empty)
            {
                lock (log) { log.Close(new TestResolution(false, "used by "+owners)); }
            }

            return empty;
        }
    }

    class SequenceTest : Test
    {
        /// <summary>
        /// The flags combine: PARALLEL starts all steps at once, DEPENDENT stops an ordered run
        /// early, and IFANY needs one success instead of all.
        /// </summary>
        [Flags]
        public enum Mode
        {
            DEFAULT = 0,
            PARALLEL = 2,
            DEPENDENT = 4,
            IFANY = 8,
        }

        private readonly bool dependent;
        private readonly bool parallel;
        private readonly bool ifany;

        private readonly List<Test> steps;

        /// <summary>
        /// Shared by all steps: a plain sequence adds no step of its own, so its children nest
        /// directly under the log it was given.
        /// </summary>
        protected Log log;

        public SequenceTest(Mode mode = Mode.DEFAULT)
        {
            parallel = (mode & Mode.PARALLEL) != 0;
            dependent = (mode & Mode.DEPENDENT) != 0;
            ifany = (mode & Mode.IFANY) != 0;

            steps = new List<Test>();
        }

        public void Add(Test step)
        {
             steps.Add(step);
        }

        public virtual void Init(Log log)
        {
            this.log = log;
        }

        public virtual async Task<bool> PerformParallel(CancellationToken tokcancel)
        {
            if (log == null)
                return false;

            // ToList starts every step at once; cancellation is checked before each step starts.
            var tasks = steps.Select((step)=>{
                tokcancel.ThrowIfCancellationRequested();
                step.Init(log);
                return step.Perform(tokcancel);
            }).ToList();

            await Task.WhenAll(tasks);

            return ifany ? tasks.Any((task) => task.Result)
                         : tasks.All((task) => task.Result);
        }

        public virtual async Task<bool> PerformOrdered(CancellationToken tokcancel)
        {
            if (log == null)
                return false;

            // Starts at true when all steps must pass and false under IFANY. With DEPENDENT the
            // loop stops once the result is false: after the first failure in all mode, and under
            // IFANY after a failure that comes before any success.
            bool result = !ifany;

            foreach (var step in steps)
            {
                step.Init(log);

                bool r = await step.Perform(tokcancel);

                result = ifany ? result | r
                               : result & r;

                if (!result && dependent)
                    break;
            }

            return result;
        }

        public virtual Task<bool> Perform(CancellationToken tokcancel)
        {
            return parallel ? PerformParallel(tokcancel)
                            : PerformOrdered(tokcancel);
        }
    }
}
