/*
 * Holds one SMB2 client, its tree-connected file store and the backslash path inside the share for
 * a single operation. Dispose disconnects the tree first, while the session is still up, then the
 * client.
 */
using Microsoft.Extensions.Logging;
using SMBLibrary.Client;

namespace _BRIVOLIA.Filesystem.Samba.Smb2
{
    class SmbContext : IDisposable
    {
        readonly ILogger logger;

        public SMB2Client Client { get; }
        public ISMBFileStore Store { get; }
        public string RestPath { get; }

        public SmbContext(ILogger logger, SMB2Client client, ISMBFileStore store, string restPath)
        {
            this.logger = logger;
            Client = client;
            Store = store;
            RestPath = restPath;
        }

        public void Dispose()
        {
            Store.Disconnect();
            Client.Disconnect();
        }
    }
}
