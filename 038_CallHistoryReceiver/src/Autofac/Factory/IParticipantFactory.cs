/*
 * Declares a factory that builds a participant with no input, from a history event, or from a
 * route.
 */
using Autofac;
using CallHistoryReceiver.Autofac;

namespace CallHistoryReceiver.Autofac.Factory {
    
    internal interface IParticipantFactory {
        Participant GetParticipant();
        Participant GetParticipant(CHEvent e);
        Participant GetParticipant(Route route);
    }
}
