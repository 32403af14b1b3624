/*
 * Contract that records extension logins and returns a group's last login time, which may be null.
 */
using System;

namespace ExtensionUtils
{
    public interface ILastLoginService
    {
        DateTimeOffset? GetGroupLastLogin(string groupNumber);

        void ReportLogin(string extensionNumber);
    }
}
