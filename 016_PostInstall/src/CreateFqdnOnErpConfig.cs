/*
 * Bundles the callbacks that CreateFqdnOnErp uses to report progress and errors.
 */
using PostInstall;

namespace PostInstall;

public record CreateFqdnOnErpConfig(Action<CreateFqdnState> stateChanged, Action<string> errorNotifier);
