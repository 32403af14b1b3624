/*
 * Compares the ends of two consecutive call segments to find the routing point that is new in the
 * later one. is_same matches a PC_INITIATOR endpoint to the route or participant whose
 * _target_puid equals its uid. It matches two extensions by DN and caller number, and any other
 * pair by DN alone.
 */
using _BRIVOLIA.CallHistory;

namespace CallHistoryReceiver;

internal class RPPair
{
    internal RoutingPoint _src;
    internal RoutingPoint _dst;

    public RPPair(CallSegment cs)
    {
        _src = cs._part_src;
        _dst = cs._part_dst;
    }

    internal static bool is_same(RoutingPoint p1, RoutingPoint p2)
    {
        if (p1._info.DNType == EndpointType.PC_INITIATOR && p2 is Route)
        {
            Route r = p2 as Route;
            return p1.Uid == r._target_puid;
        }
        else if (p1._info.DNType == EndpointType.PC_INITIATOR && p2 is Participant)
        {
            Participant r = p2 as Participant;
            return p1.Uid == r._target_puid;
        }
        else if (p2._info.DNType == EndpointType.PC_INITIATOR && p1 is Route)
        {
            Route r = p1 as Route;
            return p2.Uid == r._target_puid;
        }
        else if (p2._info.DNType == EndpointType.PC_INITIATOR && p1 is Participant)
        {
            Participant r = p1 as Participant;
            return p2.Uid == r._target_puid;
        }
        else if (p1._info.DNType == EndpointType.Extension && p2._info.DNType == EndpointType.Extension)
        {
            return (p1._info.DN == p2._info.DN && p1._info.CallerNumber == p2._info.CallerNumber);
        }
        else
        {
            return (p1._info.DN == p2._info.DN);
        }
    }

    /// <summary>
    /// First orients this pair like prev. Then eq 1 (only the sources match) returns the
    /// destination, and eq 2 (only the destinations match) returns the source. When both or neither
    /// match, it returns null.
    /// </summary>
    internal RoutingPoint Newcomer(RPPair prev)
    {
        // Crosswise ends mean the pair is reversed relative to prev; swapping makes src compare
        // with src below.
        if (is_same(prev._src, _dst) || is_same(prev._dst, _src))
            swap();

        int eq = (is_same(prev._src, _src) ? 1 : 0) + (is_same(prev._dst, _dst) ? 2 : 0);
        switch (eq)
        {
            case 1 :
                return _dst;
            case 2 :
                return _src;
            default:
                return null;    // call leg is broken. Original and current Call IDs are different
        }
    }

    private void swap()
    {
        RoutingPoint tmp = _src;
        _src = _dst;
        _dst = tmp;
    }
}
