/*
 * Hides how participants are built behind three overloads, each passing its input to one of the
 * participant delegates registered with the container.
 */
namespace CallHistoryReceiver.Autofac.Factory
{
    internal interface IParticipantFactory
    {
        Participant GetParticipant();
        Participant GetParticipant(CHEvent e);
        Participant GetParticipant(Route route);
    }
    
    internal class ParticipantFactory : IParticipantFactory
    {
        private readonly CreateParticipantByPartyInfo _fRoute;
        private readonly CreateParticipantByRoute _routePart;
        private readonly CreateParticipantByEvent _eventPart;
        private readonly Func<IPartyInfoFactory> _partyInfoFactory;

        public ParticipantFactory(Func<IPartyInfoFactory> partyInfoFactory,
            CreateParticipantByPartyInfo fPart,
            CreateParticipantByEvent eventPart,
            CreateParticipantByRoute routePart)
        {
            _partyInfoFactory = partyInfoFactory;
            _fRoute = fPart;
            _routePart = routePart;
            _eventPart = eventPart;
        }

        /// <summary>
        /// The parameterless overload resolves a fresh IPartyInfoFactory through the injected Func
        /// on every call. It hands that factory, not a party, to the party info delegate held in
        /// _fRoute.
        /// </summary>
        public Participant GetParticipant()          => _fRoute.Invoke(_partyInfoFactory());

        public Participant GetParticipant(Route route) => _routePart.Invoke(route);

        public Participant GetParticipant(CHEvent e)   => _eventPart.Invoke(e);
    }
}
