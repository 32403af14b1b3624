using MyPhoneClientChannelNet.Implementation;
using Microsoft.Extensions.Logging;
using System;

namespace MyPhoneClientChannelNet.Interfaces
{
    public static class ClientChannelFactory
    {
        /// <param name="addrs">Address of MyPhoneAppHandler</param>
        /// <param name="checkRevocation">set true if it is allowed to check onlile for revoked certificates</param>
        public static IClientChannel CreateChannel(ILogger logger, Uri addrs, string userAgent, bool checkRevocation)
        {
            return new ClientChannelImpl(addrs, logger, userAgent, checkRevocation);
        }
    }
}
