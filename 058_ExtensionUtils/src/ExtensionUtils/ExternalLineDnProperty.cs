/*
 * Declares the off-by-default flag that disables the diversion header for external lines.
 */
using GenericUtilsNet;

namespace ExtensionUtils;

public static class ExternalLineDnProperty
{
    public static readonly BoolParameterObj DisableDiversionHeader = new("DISABLE_DIVERSION_HEADER",
        "Disable diversion header for all call scenarios", false);
}
