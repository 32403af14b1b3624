/*
 * Builds the subject, body and access link of a help request, where the link is valid for a number
 * of days, and unpacks a token into a user and a date; the out value is non-null whenever it
 * returns true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using XAPI.Models;

namespace XAPI.Services
{
    public interface IRequestHelpService
    {
        string CreateSubject();
        string BuildLink(string username, int grantPeriodDays);
        string CreateBody(string username, XRequestHelp help);
        bool TryUnpackToken(string token, [NotNullWhen(true)] out (string user, DateTimeOffset date)? data);
    }
}
