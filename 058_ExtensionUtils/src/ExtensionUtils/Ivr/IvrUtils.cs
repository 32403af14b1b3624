/*
 * Extension methods that classify voice menus. A menu counts as hidden when PIN-protected or when
 * its Number is exactly "QCB", compared case-sensitively. The holiday and PIN flags are true only
 * for the exact property value "1".
 */
using SOLLAVEX.Configuration;

namespace ExtensionUtils.Ivr;

public static class IvrUtils
{
    public static readonly string HolIvrName = "HOL";
    public static readonly string HolidayIvr = "ENABLE_HOLIDAYSERVICEIVR";
    public static readonly string PinProtection = "PINPROTECTIONIVR";

    public static bool IsHiddenIVR(this IVR ivr)
    {
        return ivr.IsPinProtect() || ivr.IsQCB();
    }
    public static bool IsHolidayIvr(this IVR ivr)
    {
        return ivr.GetPropertyValue(HolidayIvr) == "1"; ;
    }

    public static bool IsQCB(this IVR ivr)
    {
        return string.Equals(ivr.Number, "QCB", StringComparison.Ordinal);
    }

    public static bool IsPinProtect(this IVR ivr)
    {
        return ivr.GetPropertyValue(PinProtection) == "1";
    }
}
