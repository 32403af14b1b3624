/*
 * Stores one value into a named flow variable and always hands control to the next component. Both
 * Start overloads share ExecuteStart, so a dialer and a live call assign the value the same way.
 * If a value handler is set, it is evaluated on every start and its result replaces VariableValue.
 * The name is then looked up in the variable map passed in, and the value is written through
 * Variable.Set. Every call event also moves straight on, because the component never waits for
 * anything.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace CallFlow.CFD
{
	public class VariableAssignmentComponent : AbsComponent
	{
		public VariableAssignmentComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
		   : base(name, callflow, myCall, logHeader)
		{

		}

		/// <summary>
		/// Key looked up in the variable map; it must already exist there, because ExecuteStart
		/// never adds entries.
		/// </summary>
		public string VariableName
		{
			get; set;
		} = string.Empty;

		/// <summary>
		/// Value written when no handler is set; a handler's result overwrites it on each start.
		/// </summary>
		public object? VariableValue
		{
            get; set;
		}

		/// <summary>
		/// Optional expression evaluated at start time, so the value can depend on the flow's state
		/// at that moment rather than at setup.
		/// </summary>
		private ObjectExpressionHandler? variableValueHandler;
		public ObjectExpressionHandler VariableValueHandler
		{
			set
			{
				variableValueHandler = value;
			}
		}
		/// <summary>
		/// Evaluates the handler, then finds the variable and sets it; a name missing from the map
		/// throws ArgumentException instead of creating the variable.
		/// </summary>
		private EventResults ExecuteStart(Dictionary<string, Variable> variableMap)
		{
			if (variableValueHandler != null)
			{
				VariableValue = variableValueHandler();
			}

			logFormatter.Trace("Start executing component with variableName='" + VariableName + "' - variableValue='" + VariableValue?.ToString() + "'");

			if (!variableMap.TryGetValue(VariableName, out var variable))
			{
				throw new ArgumentException("VariableName='" + VariableName + "' not found.");
			}

			variable.Set(VariableValue);

			return EventResults.MoveToNextComponent;
		}

		public override Task<EventResults> Start(Dictionary<string, Variable> variableMap)
		{
			return Task.FromResult(ExecuteStart(variableMap));
		}

		public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return Task.FromResult(ExecuteStart(variableMap));
		}

		public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			return IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
		{
			return IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);
		}

		/// <summary>
		/// Unlike the other events, call termination is processed rather than ignored, though it
		/// still moves to the next component.
		/// </summary>
		public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			return ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);
		}

		public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state)
		{
			return IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
		}
	}
}
