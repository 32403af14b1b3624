/*
 * Sets up, for each builder instance, a list of endpoint kinds that is filled once when the
 * builder is constructed.
 */
using _BRIVOLIA.CallHistory;
using System.Collections.Generic;
using CallHistoryReceiver;
using Npgsql;
using GenericUtilsNet;

namespace CallHistoryReceiver.Metadata
{
    public partial class CDRCallFlowBuilder

    {

        private readonly List<EndpointType> _callAnsweredEndPointList;
        public CDRCallFlowBuilder()
        {
            // The collection expression creates a new list with these five kinds in this order, so
            // each builder gets its own list.
            _callAnsweredEndPointList = [EndpointType.DN, EndpointType.Queue, EndpointType.RingGroup, EndpointType.Group, EndpointType.ParkingLotDN];
        }
    }
}
