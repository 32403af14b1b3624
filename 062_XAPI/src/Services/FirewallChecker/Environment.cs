using _BRIVOLIA.ServiceManager;
using System.Net;
using System.Threading.Tasks;
using TelvoRa.Udp;
using TelvoRa.STUN;
using ExtensionUtils;

namespace XAPI.Services.FirewallChecker
{
    /// <summary>
    /// Holds the shared handles for a firewall check: query processor, socket processor, STUN
    /// endpoints, SIP ALG detection endpoint and service manager. Nested environments can inherit
    /// them. Each getter returns the local value if it is set and otherwise asks the parent. A
    /// child therefore overrides only what it assigns, and a root with nothing set returns null.
    /// </summary>
    class Environment
    {
        public delegate Task<bool> QueryProcessor(Query query);
        
        private QueryProcessor _queryproc;
        private SocketProcessor _sockproc;
        private SinglePass<IPEndPoint> _stuns;
        private IPEndPoint _sipalgdet;
        private IServiceManager _svcmgr;
        
        private readonly Environment parent;
        
        /// <summary>
        /// A null parent makes this a root; the lookup walks the chain on every get, so later
        /// changes to a parent still show through.
        /// </summary>
        public Environment(Environment parent = null)
        {
            this.parent = parent;
        }

        public SocketProcessor sockproc
        {
            get => _sockproc ?? parent?.sockproc;
            set => _sockproc = value;
        }
        public QueryProcessor queryproc
        {
            get => _queryproc ?? parent?.queryproc;
            set => _queryproc = value;
        }
        public SinglePass<IPEndPoint> stuns
        {
            get => _stuns ?? parent?.stuns;
            set => _stuns = value;
        }
        public IPEndPoint sipalgdet
        {
            get => _sipalgdet ?? parent?.sipalgdet;
            set => _sipalgdet = value;
        }
        public IServiceManager svcmgr
        {
            get => _svcmgr ?? parent?.svcmgr;
            set => _svcmgr = value;
        }
    }
}
