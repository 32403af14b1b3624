/*
 * Registers the call history collector's services with Autofac. The receiver, recordings factory,
 * call class info and phone system are shared singletons, while parsers, database access, events,
 * party and participant types get a new instance on each resolve.
 */
using _BRIVOLIA.Recordings;
using Autofac;
using CallHistoryReceiver.Autofac.Factory;
using CallHistoryReceiver.Npgsql;
using Npgsql.Access;
using SOLLAVEX.Configuration;

namespace CallHistoryReceiver.Autofac
{
    public class CallHistoryReceiverModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<RecordingsFactory>().AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<CHReceiver>().As<ICHReceiver>().SingleInstance();
            builder.RegisterType<CallFlowParser>().As<ICallFlowParser>();
            builder.RegisterType<DBAccess>().As<IDBAccess>();
            // ExternallyOwned keeps Autofac from disposing DBSaver instances, so whoever resolves
            // one must dispose it.
            builder.RegisterType<DBSaver>().As<IDBSaver>().ExternallyOwned();
            builder.RegisterType<CHEvent>().As<ICHEvent>();
            builder.RegisterType<PacketParser>().As<IPacketParser>();
            // PhoneSystem.Root is used only when no other registration already provides
            // IPhoneSystem.
            builder.Register<PhoneSystem>(x => PhoneSystem.Root)
                .IfNotRegistered(typeof(IPhoneSystem)).As<IPhoneSystem>().SingleInstance();
            builder.RegisterType<CallClassesInfo>().SingleInstance();

            builder.RegisterType<PartyInfo>();
            builder.RegisterType<PartyInfoFactory>().As<IPartyInfoFactory>();

            builder.RegisterType<RoutingPoint>();
            // Each participant delegate is a lambda that passes its argument straight to a
            // Participant constructor, so these participants are built without container
            // injection.
            builder.Register<CreateParticipantByEvent>((x, c) => param => new Participant(param));
            builder.Register<CreateParticipantByRoute>((x, c) => param => new Participant(param));
            builder.Register<CreateParticipantByPartyInfo>((x, c) => param => new Participant(param));
            builder.RegisterType<Participant>();
            builder.RegisterType<Route>();
            builder.RegisterType<ParticipantFactory>().As<IParticipantFactory>();

            builder.RegisterType<Target>();
            builder.RegisterType<PbxCall>();
            builder.RegisterType<JoinedCall>();
        }
    }
}
