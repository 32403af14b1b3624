/*
 * Declares a factory that builds party info with no input, or from an event and a prefix.
 */
using Autofac;
using CallHistoryReceiver.Autofac;
namespace CallHistoryReceiver.Autofac.Factory {
    
    internal interface IPartyInfoFactory {
        PartyInfo GetParty();
        PartyInfo GetParty(CHEvent evt, string prefix);
    }
    
}
