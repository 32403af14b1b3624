/*
 * DTMF transport kinds, where zero means undefined and the other values are 1, 2 and 4.
 */
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager.QmInterfaces
{
    public enum DtmfType : int
    {
        Undefined = 0,
        Inband = 1,
        SipInfo = 2,
        Rfc2833 = 4
    }
}
