/*
 * Does nothing as a request step: it has an empty name, never prompts, and both of its methods
 * return null.
 */
using System.Diagnostics.CodeAnalysis;

namespace PostInstall;

[SuppressMessage("ReSharper", "EmptyConstructor")]
internal sealed class NopNode : RequestBase
{
    public NopNode()
        : base(string.Empty)
    {
    }

    public override object? RequestData(IConsoleWrapper consoleWrapper, SetupSettings settings, string? defaultValue)
    {
        return null;
    }

    public override object? CheckBeforeRequest(IConsoleWrapper consoleWrapper, SetupSettings settings)
    {
        return null;
    }
}
