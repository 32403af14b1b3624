/*
 * Runs setup from SetupSettings and reports CreatePbxState changes and error text through two
 * optional callbacks that default to null.
 */
using System;

namespace PostInstall;

public interface ISetupExecutor {
	SetupExecutionResult ExecuteSetup(SetupSettings setupSettings, Action<CreatePbxState> stateChanged = null, Action<string> errorNotifier = null);
}
