/*
 * Declares delegate signatures for building call history objects. Party, routing and target
 * objects come from an event and a prefix, and PBX calls from a call id and a joined call.
 * Participants come from a route, an event or a party info factory.
 */
using Autofac;
using CallHistoryReceiver.Metadata;

namespace CallHistoryReceiver {
    internal delegate PartyInfo PartyFactory(CHEvent evt, string prefix);
    internal delegate RoutingPoint RoutingFactory(CHEvent evt, string prefix);
    internal delegate Target TarFactory(CHEvent evt, string prefix);
    internal delegate PbxCall PbxFactory(string pbx_chid, JoinedCall jc);    
}

namespace CallHistoryReceiver.Autofac{
    internal delegate Participant CreateParticipantByRoute(Route rt);
    internal delegate Participant CreateParticipantByEvent(CHEvent evt);
    internal delegate Participant CreateParticipantByPartyInfo(Factory.IPartyInfoFactory partyFactory);
}
