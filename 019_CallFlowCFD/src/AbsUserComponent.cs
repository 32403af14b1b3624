/*
 * Runs a derived component's own sub-flows: three lists of child components (main, error and
 * disconnect) filled by the derived class, with currentFlowComponentList pointing at the list in
 * use and currentComponentIndex at the child that gets the next event. Every Start and event
 * method first builds the lists once through InitializeComponent and hands the call to the current
 * child with componentVariableMap. On MoveToNextComponent it steps forward and starts the
 * following children at once, until one waits or the list ends. Reaching the end clears everything
 * through FinalizeComponent; an exception moves to the error flow, and call termination always
 * moves to the disconnect flow.
 */
namespace CallFlow.CFD
{
	public abstract class AbsUserComponent : AbsComponent
	{
		/// <summary>
		/// Position in currentFlowComponentList of the child that receives the next event. It is
		/// set to 0 on construction, by ResetState and whenever the error or disconnect flow is
		/// entered, and goes up by one each time a child returns MoveToNextComponent.
		/// </summary>
		protected int currentComponentIndex;
		/// <summary>
		/// Children of the normal flow, filled by InitializeComponents in the derived class; the
		/// error and disconnect lists below are filled the same way, and all three are cleared
		/// before and after each run.
		/// </summary>
		protected List<AbsComponent> mainFlowComponentList;
		protected List<AbsComponent> disconnectFlowComponentList;
		protected List<AbsComponent> errorFlowComponentList;
		/// <summary>
		/// Always refers to one of the three lists, never a copy; the catch blocks compare it by
		/// reference with errorFlowComponentList to tell whether the failure came from inside the
		/// error flow.
		/// </summary>
		private List<AbsComponent> currentFlowComponentList;
		/// <summary>
		/// Lets InitializeComponent build the flows only once per run, so every event method can
		/// call it first without rebuilding the lists; FinalizeComponent clears it.
		/// </summary>
		private bool isInitialized;
		/// <summary>
		/// Variables visible to the children: those created by InitializeVariables plus the
		/// caller's entries added by AddExternalVariables. Children always receive this map, never
		/// the caller's variableMap.
		/// </summary>
		protected Dictionary<string, Variable> componentVariableMap;

		/// <summary>
		/// Runs before AddExternalVariables, so any name defined here hides a caller variable with
		/// the same name; ResetState also calls it.
		/// </summary>
		protected abstract void InitializeVariables();

		protected abstract void InitializeComponents();

#pragma warning disable CA1822 // Mark members as static
		/// <summary>
		/// Runs last in InitializeComponent, after the caller's variables have been merged into
		/// componentVariableMap, so it sees both local and external entries.
		/// </summary>
		protected abstract void GetVariableValues();
#pragma warning restore CA1822 // Mark members as static

		#region Private Methods

		/// <summary>
		/// Restarts execution at the first child of the error flow through the dialer Start
		/// overload. InitializeComponent inside Start does nothing because the component is still
		/// initialized. If the error flow throws, Start rethrows, since the current list is then
		/// the error list.
		/// </summary>
		private async Task<EventResults> ExecuteErrorFlow(Dictionary<string, Variable> variableMap)
		{
			currentFlowComponentList = errorFlowComponentList;
			currentComponentIndex = 0;
			logFormatter.Trace("Start executing error handler flow...");
			return await Start(variableMap);
		}

		/// <summary>
		/// Same switch to the error flow for the call-event path, so an Exit result from an error
		/// child still terminates the call.
		/// </summary>
		private async Task<EventResults> ExecuteErrorFlow(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			currentFlowComponentList = errorFlowComponentList;
			currentComponentIndex = 0;
			logFormatter.Trace("Start executing error handler flow...");
			return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
		}

		/// <summary>
		/// Runs the disconnect flow from its first child. The variableMap given here is read only
		/// by InitializeComponent, which is skipped while initialized, so children keep using
		/// componentVariableMap. An empty disconnect list returns MoveToNextComponent at once.
		/// </summary>
		private async Task<EventResults> ExecuteDisconnectFlow(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			currentFlowComponentList = disconnectFlowComponentList;
			currentComponentIndex = 0;
			logFormatter.Trace("Start executing disconnect handler flow...");
			return await Start(timerManager, variableMap, tempWavFileManager, promptQueue);
		}

		/// <summary>
		/// Adds caller entries to componentVariableMap by key, skipping names that begin with the
		/// ordinal prefix callflow$ and names the component already defines. Example: the caller
		/// has x, y and callflow$z, and the component defines x; only y is added, and the
		/// component's own x stays.
		/// </summary>
		private void AddExternalVariables(Dictionary<string, Variable> variableMap)
		{
			foreach (KeyValuePair<string, Variable> entry in variableMap)
			{
				// Don't copy external variables, if a variable in the component have the same name
				if (!entry.Key.StartsWith("callflow$", StringComparison.Ordinal) && !componentVariableMap.ContainsKey(entry.Key))
				{
					componentVariableMap[entry.Key] = entry.Value;
				}
			}
		}

		// Since so many event methods need the following chunk of code, I'm giving it its own function
		private void CheckExitCondition(EventResults eventResult)
		{
			// Only the call-event paths call this; the dialer Start overload returns Exit without
			// terminating. After Terminate, the result is still returned to the caller.
			if (eventResult == EventResults.Exit)
			{
				logFormatter.Trace("Exiting Callflow, disconnecting call...");
				myCall.Terminate();
			}
		}

		/// <summary>
		/// The order matters. Lists are cleared so InitializeComponents does not append to
		/// leftovers, and variables are created before components. External variables are merged
		/// after local ones so locals win, and GetVariableValues sees the merged map. The flag is
		/// set last, so an exception during setup leaves the component uninitialized and the next
		/// call repeats the whole setup.
		/// </summary>
		private void InitializeComponent(Dictionary<string, Variable> variableMap)
		{
			if (!isInitialized)
			{
				mainFlowComponentList.Clear();
				disconnectFlowComponentList.Clear();
				errorFlowComponentList.Clear();
				InitializeVariables();
				InitializeComponents();
				AddExternalVariables(variableMap);
				GetVariableValues();
				logFormatter.Trace("Start executing main flow...");
				isInitialized = true;
			}
		}

		/// <summary>
		/// Called when a flow ends or an exception is rethrown; the next Start or event rebuilds
		/// the lists and variables. It leaves currentComponentIndex and currentFlowComponentList
		/// unchanged; ResetState is what returns those to the start of the main flow.
		/// </summary>
		private void FinalizeComponent()
		{
			mainFlowComponentList.Clear();
			disconnectFlowComponentList.Clear();
			errorFlowComponentList.Clear();
			isInitialized = false;
		}

		#endregion

		#region Protected Methods

		/// <summary>
		/// Lists start empty and the current list is the main flow; nothing is built until the
		/// first Start or event.
		/// </summary>
		protected AbsUserComponent(string name, ICallflow callflow, ICall myCall, string logHeader) :
			base(name, callflow, myCall, logHeader)
		{
			currentComponentIndex = 0;
			mainFlowComponentList = [];
			disconnectFlowComponentList = [];
			errorFlowComponentList = [];
			currentFlowComponentList = mainFlowComponentList;
			componentVariableMap = [];
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns to the first child of the main flow and recreates the component's variables; the
		/// child lists and the initialized flag are left as they are.
		/// </summary>
		public override void ResetState()
		{
			currentComponentIndex = 0;
			currentFlowComponentList = mainFlowComponentList;
			InitializeVariables();
		}

		/// <summary>
		/// Dialer path: runs children back to back while each returns MoveToNextComponent. With
		/// three children that all advance, the index goes 1, 2, 3; at 3, equal to Count, the
		/// component finalizes and returns MoveToNextComponent so the parent moves on. If the
		/// second child returns anything else, the loop stops with the index at 1, so that child
		/// receives the next event. An empty current list returns MoveToNextComponent without
		/// running anything.
		/// </summary>
		public override async Task<EventResults> Start(Dictionary<string, Variable> variableMap)
		{
			InitializeComponent(variableMap);
			if (currentFlowComponentList.Count == 0)
			{
				// There are not components to process
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				EventResults result;
				do
				{
					AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
					logFormatter.Trace("Start executing component '" + currentComponent.Name + "'");
					result = await currentComponent.Start(componentVariableMap);
					if (result == EventResults.MoveToNextComponent)
					{
						currentComponentIndex++;
						// Comparing with Count right after the increment catches the end of the
						// list before the next index read, which would otherwise be out of range.
						if (currentComponentIndex == currentFlowComponentList.Count)
						{
							FinalizeComponent();
							return result;
						}
					}
				} while (result == EventResults.MoveToNextComponent);
				return result;
			}
			catch (Exception ex)
			{
				// A failure in the main or disconnect flow switches to the error flow when one
				// exists and returns its result. A failure inside the error flow, or when there is
				// no error flow, finalizes and rethrows to the parent.
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(componentVariableMap);
				}
			}
		}

		/// <summary>
		/// Same loop as the dialer overload, but it passes the call resources to each child, and
		/// when a child stops the loop with Exit it terminates the call before returning.
		/// </summary>
		public override async Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// There are not components to process
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				EventResults result;
				do
				{
					AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
					logFormatter.Trace("Start executing component '" + currentComponent.Name + "'");
					result = await currentComponent.Start(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
					if (result == EventResults.MoveToNextComponent)
					{
						currentComponentIndex++;
						if (currentComponentIndex == currentFlowComponentList.Count)
						{
							FinalizeComponent();
							return result;
						}
					}
				} while (result == EventResults.MoveToNextComponent);
				// Check exit condition
				CheckExitCondition(result);
				return result;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// Hands one digit to the current child only. If the child advances and children remain,
		/// this.Start runs them at once, so a single event can drive several children. If it was
		/// the last child, the component finalizes and returns MoveToNextComponent. Any other
		/// result is checked for Exit and returned with the index unchanged, so the same child gets
		/// the next event.
		/// </summary>
		public override async Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnDTMFReceived for component '" + currentComponent.Name + "' - Digit: '" + digit.ToString() + "'");
				EventResults result = await currentComponent.OnDTMFReceived(timerManager, componentVariableMap, tempWavFileManager, promptQueue, digit);
				if (result == EventResults.MoveToNextComponent)
				{
					currentComponentIndex++;
					if (currentComponentIndex == currentFlowComponentList.Count)
					{
						FinalizeComponent();
						// We've processed all components in this flow, return MoveToNextComponent to let Callflow end the call.
						return result;
					}
					else
					{
						// Since the event has been tagged as successful, the next expected event is whatever the next component in this flow is looking for.
						// We can go ahead and start that component immediately
						return await this.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
					}
				}

				// Check exit condition
				CheckExitCondition(result);
				return result;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// Same single-child delivery and advance rules as OnDTMFReceived, applied to the end of a
		/// prompt.
		/// </summary>
		public override async Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnPromptPlayed for component '" + currentComponent.Name + "'");
				EventResults result = await currentComponent.OnPromptPlayed(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				if (result == EventResults.MoveToNextComponent)
				{
					currentComponentIndex++;
					if (currentComponentIndex == currentFlowComponentList.Count)
					{
						FinalizeComponent();
						// We've processed all components in this flow, return MoveToNextComponent to let Callflow end the call.
						return result;
					}
					else
					{
						// Since the event has been tagged as successful, the next expected event is whatever the next component in this flow is looking for.
						// We can go ahead and start that component immediately
						return await this.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
					}
				}

				// Check exit condition
				CheckExitCondition(result);
				return result;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// Same delivery and advance rules as OnDTMFReceived, applied to a failed transfer.
		/// </summary>
		public override async Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnTransferFailed for component '" + currentComponent.Name + "'");
				EventResults result = await currentComponent.OnTransferFailed(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				if (result == EventResults.MoveToNextComponent)
				{
					currentComponentIndex++;
					if (currentComponentIndex == currentFlowComponentList.Count)
					{
						FinalizeComponent();
						// We've processed all components in this flow, return MoveToNextComponent to let Callflow end the call.
						return result;
					}
					else
					{
						// Since the event has been tagged as successful, the next expected event is whatever the next component in this flow is looking for.
						// We can go ahead and start that component immediately
						return await this.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
					}
				}

				// Check exit condition
				CheckExitCondition(result);
				return result;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// Same rules as OnDTMFReceived; the call outcome goes to the child as result, while the
		/// child's answer is kept in eventResult because result is already taken by the parameter.
		/// </summary>
		public override async Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnMakeCallResult for component '" + currentComponent.Name + "' - Result: '" + result.ToString() + "'");
				EventResults eventResult = await currentComponent.OnMakeCallResult(timerManager, componentVariableMap, tempWavFileManager, promptQueue, result);
				if (eventResult == EventResults.MoveToNextComponent)
				{
					currentComponentIndex++;
					if (currentComponentIndex == currentFlowComponentList.Count)
					{
						FinalizeComponent();
						// We've processed all components in this flow, return MoveToNextComponent to let Callflow end the call.
						return eventResult;
					}
					else
					{
						// Since the event has been tagged as successful, the next expected event is whatever the next component in this flow is looking for.
						// We can go ahead and start that component immediately
						return await this.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
					}
				}

				// Check exit condition
				CheckExitCondition(eventResult);
				return eventResult;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// The child's return value is ignored here. After the child runs, control always moves to
		/// the disconnect flow, and that flow's result is returned. If the disconnect flow is
		/// empty, MoveToNextComponent comes back at once, and an exception from the child still
		/// follows the error-flow rules below.
		/// </summary>
		public override async Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnCallTerminated for component '" + currentComponent.Name + "'");
				// The call has been terminated externally (by the PBX).
				// Let each component decide what to do
				// There is no need of check the event return process since the call has been terminated
				await currentComponent.OnCallTerminated(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				// Always execute the disconnect handler flow after this event
				return await ExecuteDisconnectFlow(timerManager, variableMap, tempWavFileManager, promptQueue);
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		/// <summary>
		/// Same rules as OnDTMFReceived; state is passed to the child unchanged.
		/// </summary>
		public override async Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, Object state)
		{
			InitializeComponent(variableMap);

			if (currentFlowComponentList.Count == 0)
			{
				// If this happens, it's time for Callflow to disconnect the call.
				return EventResults.MoveToNextComponent;
			}
			// We need to get the current component in the loop because the component could change the component index before it ends
			try
			{
				AbsComponent currentComponent = currentFlowComponentList[currentComponentIndex];
				logFormatter.Trace("OnTimeout for component '" + currentComponent.Name + "'");
				EventResults result = await currentComponent.OnTimeout(timerManager, componentVariableMap, tempWavFileManager, promptQueue, state);
				if (result == EventResults.MoveToNextComponent)
				{
					currentComponentIndex++;
					if (currentComponentIndex == currentFlowComponentList.Count)
					{
						FinalizeComponent();
						// We've processed all components in this flow, return MoveToNextComponent to let Callflow end the call.
						return result;
					}
					else
					{
						// Since the event has been tagged as successful, the next expected event is whatever the next component in this flow is looking for.
						// We can go ahead and start that component immediately
						return await this.Start(timerManager, variableMap, tempWavFileManager, promptQueue);
					}
				}

				// Check exit condition
				CheckExitCondition(result);
				return result;
			}
			catch (Exception ex)
			{
				logFormatter.Error("Error executing last component: " + ex.ToString());
				// Check if the error happened in the error flow or in a user defined error flow
				if (currentFlowComponentList == errorFlowComponentList || errorFlowComponentList.Count == 0)
				{
					// Finalize the component, this will reinitialize the flows
					// It's important to do this before rethrow the exception, so the default error handler flow gets initialized too
					FinalizeComponent();
					throw;
				}
				else
				{
					// Execute the error flow
					return await ExecuteErrorFlow(timerManager, componentVariableMap, tempWavFileManager, promptQueue);
				}
			}
		}

		#endregion
	}
}
