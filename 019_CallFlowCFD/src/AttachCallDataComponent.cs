/*
 * Attaches one named value to the live call. When it starts, it evaluates the optional name and
 * value handlers and requires the name to begin with public_. It then writes the pair to both the
 * caller data and the connection data and returns MoveToNextComponent. Only the call-event Start
 * runs it; the dialer overload throws, and every later event is answered with MoveToNextComponent.
 */
namespace CallFlow.CFD
{
	public class AttachCallDataComponent : AbsComponent
	{
		/// <summary>
		/// When set, these handlers are evaluated at each start and replace DataName and DataValue,
		/// so a value set directly on those properties is used only while the matching handler is
		/// null.
		/// </summary>
		private StringExpressionHandler? dataNameHandler;
		private StringExpressionHandler? dataValueHandler;


		public string DataName
		{
			get; set;
		} = string.Empty;

		public string DataValue
		{
			get; set;
		} = string.Empty;

#pragma warning disable CA1062 // Validate arguments of public methods (myCall is checked by the caller)
		public AttachCallDataComponent(string name, ICallflow callflow, ICall myCall, string logHeader) : base(name, callflow, myCall, logHeader) { }
#pragma warning restore CA1062 // Validate arguments of public methods

		public StringExpressionHandler DataNameHandler
		{
			set
			{
				dataNameHandler = value;
			}
		}

		public StringExpressionHandler DataValueHandler
		{
			set
			{
				dataValueHandler = value;
			}
		}

		/// <summary>
		/// Example: a name handler returning public_lang passes the check, while lang or an empty
		/// name throws; inside a user component, that exception sends control to its error flow.
		/// </summary>
		private async Task<EventResults> ExecuteStart()
		{
			// Evaluate the variables
			if (dataNameHandler != null)
			{
				DataName = dataNameHandler();
			}
			if (dataValueHandler != null)
			{
				DataValue = dataValueHandler();
			}
			// Verify the name of the data
			if (string.IsNullOrEmpty(DataName) || !DataName.StartsWith("public_", StringComparison.Ordinal))
			{
				throw new Exception("Data can't be attached to the call, the Data Name must start with 'public_' - Name='" + DataName + "'");
			}
			logFormatter.Trace("Attaching data to the call Name='" + DataName + "' - Value='" + DataValue + "'");
			// Attach the call data
			await this.myCall.AttachCallerData(new Dictionary<string, string> { { DataName, DataValue } });
			// Attach the connection data
			await SOLLAVEX.PBXAPI.CallControlAPI.AttachConnectionDataAsync(this.myCall, new Dictionary<string, string> { { DataName, DataValue } });
			// Reached only after both attach calls finish; the cast above throws
			// InvalidCastException when myCall is not that connection type.
			logFormatter.Trace("Data attached with Name='" + DataName + "' - Value='" + DataValue + "'");
			return EventResults.MoveToNextComponent;
		}

		public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
		{
			// Always throws; this component runs only through the call-event Start overload.
			throw new InvalidOperationException("AttachCallDataComponent can't be executed by a dialer.");
		}

		public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return await ExecuteStart();
		}

		public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			// Later events never hold the flow here: each one yields MoveToNextComponent.
			return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return IgnoreEventWithResult("OnPromptPlayed", EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return IgnoreEventWithResult("OnTransferFailed", EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
		{
			return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			// This only indicates that we want to run the component before the disconnect flow is run.
			return ProcessEventWithResult("OnCallTerminated", EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
		{
			return IgnoreEventWithResult("OnTimeout", EventResults.MoveToNextComponent);
		}
	}
}
