/*
 * Autofac module that registers CfdModule once per container, and every flow component type with
 * Autofac's default per-dependency lifetime, so each CfdAppScope.CreateComponent call builds a new
 * component that is never shared.
 */
using Autofac;

namespace CallFlow.CFD
{
	public class CfdAutofacModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			base.Load(builder);
			// Register CfdModule as a single instance.
			builder.RegisterType<CfdModule>().AsSelf().SingleInstance();
			// Register every CFD component as a transient. The four standard parameters
			// (name, callflow, myCall, logHeader) are supplied when the component is resolved.
			builder.RegisterType<AttachCallDataComponent>();
			// No constructor arguments are bound here; they come from the TypedParameter values
			// passed at resolution. Resolving one of these types without them fails unless the
			// container can supply the missing arguments.
			builder.RegisterType<AuthenticationLoopComponent>();
			// Each type is registered as itself only, so callers must resolve the concrete class,
			// not AbsComponent.
			builder.RegisterType<ConditionalComponent>();
			builder.RegisterType<CreditCardLoopComponent>();
			builder.RegisterType<CRMLookupComponent>();
			builder.RegisterType<CryptographyComponent>();
			builder.RegisterType<CsvParserComponent>();
			builder.RegisterType<DecrementVariableComponent>();
			builder.RegisterType<DisconnectCallComponent>();
			builder.RegisterType<EMailSenderComponent>();
			builder.RegisterType<ExitComponent>();
			builder.RegisterType<FileManagementComponent>();
			builder.RegisterType<GetAttachedCallDataComponent>();
			builder.RegisterType<IncrementVariableComponent>();
			builder.RegisterType<LoggerComponent>();
			builder.RegisterType<LoopComponent>();
			builder.RegisterType<MakeCallComponent>();
			builder.RegisterType<MenuComponent>();
			builder.RegisterType<MySqlDatabaseAccessComponent>();
			builder.RegisterType<ParallelExecutionComponent>();
			builder.RegisterType<PostgresqlDatabaseAccessComponent>();
			builder.RegisterType<PromptPlaybackComponent>();
			builder.RegisterType<RecordAndEmailComponent>();
			builder.RegisterType<RecordComponent>();
			builder.RegisterType<SequenceContainerComponent>();
			builder.RegisterType<SocketClientComponent>();
			builder.RegisterType<SqlServerDatabaseAccessComponent>();
			builder.RegisterType<SurveyComponent>();
			builder.RegisterType<SollavexGetDnPropertyComponent>();
			builder.RegisterType<SollavexGetExtensionStatusComponent>();
			builder.RegisterType<SollavexGetGlobalPropertyComponent>();
			builder.RegisterType<SollavexGetQueueExtensionsComponent>();
			builder.RegisterType<SollavexGetQueueStatusComponent>();
			builder.RegisterType<SollavexSetDnPropertyComponent>();
			builder.RegisterType<SollavexSetExtensionStatusComponent>();
			builder.RegisterType<SollavexSetGlobalPropertyComponent>();
			builder.RegisterType<SollavexSetQueueExtensionStatusComponent>();
			builder.RegisterType<TextAnalyzerComponent>();
			builder.RegisterType<TranscribeAudioComponent>();
			builder.RegisterType<TransferComponent>();
			builder.RegisterType<UserInputComponent>();
			builder.RegisterType<VariableAssignmentComponent>();
			builder.RegisterType<VoiceInputComponent>();
			builder.RegisterType<WebInteractionComponent>();
			// A component class absent from this list cannot be created through CfdAppScope, so
			// each new component type needs its own registration here.
			builder.RegisterType<WebServicesInteractionComponent>();
		}
	}
}
