/*
 * Reads and writes per-extension switches for Microsoft 365 sign-in, contacts, calendar and Teams
 * sync. Each feature counts as on unless its MS365_DISABLE_* property equals "1". Enabling a
 * feature deletes that property rather than storing another value, so an absent property means
 * enabled.
 */
using SOLLAVEX.Configuration;

namespace Integration.Microsoft365.Extensions;

public static class ExtensionExtensions
{
    public static bool IsSSOEnabled(this Extension dn)
    {
        // Any value other than exactly "1" counts as enabled.
        return dn.GetPropertyValue("MS365_DISABLE_SSO") != "1";
    }

    public static bool IsContactSyncEnabled(this Extension dn)
    {
        return dn.GetPropertyValue("MS365_DISABLE_CONTACTS") != "1";
    }

    public static bool IsCalendarSyncEnabled(this Extension dn)
    {
        return dn.GetPropertyValue("MS365_DISABLE_EVENTS") != "1";
    }

    public static bool IsTeamsSyncEnabled(this Extension dn)
    {
        return dn.GetPropertyValue("MS365_DISABLE_TEAMS") != "1";
    }

    public static void SetMS365SignInEnabled(this Extension dn, bool value)
    {
        if (!value)
        {
            dn.SetProperty("MS365_DISABLE_SSO", "1");
        }
        else
        {
            dn.DeleteProperty("MS365_DISABLE_SSO");
        }
    }

    public static void SetMS365ContactsEnabled(this Extension dn, bool value)
    {
        if (!value)
        {
            dn.SetProperty("MS365_DISABLE_CONTACTS", "1");
        }
        else
        {
            dn.DeleteProperty("MS365_DISABLE_CONTACTS");
        }
    }

    public static void SetMS365CalendarEnabled(this Extension dn, bool value)
    {
        if (!value)
        {
            dn.SetProperty("MS365_DISABLE_EVENTS", "1");
        }
        else
        {
            dn.DeleteProperty("MS365_DISABLE_EVENTS");
        }
    }

    public static void SetMS365TeamsEnabled(this Extension dn, bool value)
    {
        if (!value)
        {
            dn.SetProperty("MS365_DISABLE_TEAMS", "1");
            // Turning Teams off also drops the stored TEAMS_NUMBER property. Turning it back on
            // does not restore that property.
            dn.DeleteProperty("TEAMS_NUMBER");
        }
        else
        {
            dn.DeleteProperty("MS365_DISABLE_TEAMS");
        }
    }
}
