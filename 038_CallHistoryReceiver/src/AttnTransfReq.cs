/*
 * Groups the participants, joined routing point and call segments of one attended transfer; every
 * field starts as null.
 */
using _BRIVOLIA.CallHistory;

namespace CallHistoryReceiver;

internal class AttnTransfReq
{
    public Participant _staying = null;
    public Participant _replaced = null;
    public RoutingPoint _joined = null;
    public CallSegment _cs_to_continue = null;
    public CallSegment _cs_joined_from = null;
}
