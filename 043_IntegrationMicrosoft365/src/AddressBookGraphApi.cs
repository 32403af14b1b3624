/*
 * Declares source-generated regular expressions on this partial class: one matches any character
 * outside letters, digits and underscore, and the others capture the segment between a fixed
 * prefix and a contacts or calendar events suffix, with the Users forms anchored at the start.
 */
using System.Text.RegularExpressions;

namespace Integration.Microsoft365;

internal partial class AddressBookGraphApi
{
    [GeneratedRegex("[^\\w0-9]", RegexOptions.Compiled)]
    internal static partial Regex NonWordCharacterRegex();

    /// <summary>
    /// The greedy capture can span slashes, so a path under /m365/shared/ also matches here, with
    /// the capture beginning at shared/.
    /// </summary>
    [GeneratedRegex(@"/m365/(.*)/contacts$", RegexOptions.Compiled)]
    internal static partial Regex M365ContactsRegex();

    [GeneratedRegex(@"^Users/(.*)/contacts$", RegexOptions.Compiled)]
    internal static partial Regex UsersContactsRegex();

    [GeneratedRegex(@"/m365/shared/(.*)/contacts$", RegexOptions.Compiled)]
    internal static partial Regex SharedM365ContactsRegex();

    [GeneratedRegex(@"/m365/(.*)/calendar/events$", RegexOptions.Compiled)]
    internal static partial Regex M365CalendarEventsRegex();

    [GeneratedRegex(@"^Users/(.*)/calendar/events$", RegexOptions.Compiled)]
    internal static partial Regex UsersCalendarEventsRegex();

    [GeneratedRegex("/users", RegexOptions.Compiled)]
    internal static partial Regex UsersPathRegex();
}
