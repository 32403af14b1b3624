/*
 * Builds PartyInfo objects in one of two ways: from an event and a prefix through the injected
 * PartyFactory delegate, or empty through a Func that resolves a new PartyInfo on each call.
 */
namespace CallHistoryReceiver.Autofac.Factory
{
    internal interface IPartyInfoFactory
    {
        PartyInfo GetParty(CHEvent evt, string prefix);
        PartyInfo GetParty();
    }
    
    internal class PartyInfoFactory : IPartyInfoFactory
    {
        private readonly PartyFactory _partyInfoFactory;
        private readonly Func<PartyInfo> _emptyParty;
        public PartyInfoFactory(PartyFactory paramParty, Func<PartyInfo> emptyParty)
        {
            _partyInfoFactory = paramParty;
            _emptyParty = emptyParty;
        }

        public PartyInfo GetParty(CHEvent evt, string prefix)    => _partyInfoFactory(evt, prefix);
        public PartyInfo GetParty()                              => _emptyParty();
    }
}
