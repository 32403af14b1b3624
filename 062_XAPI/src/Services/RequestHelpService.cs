/*
 * Issues and redeems one-time support links. BuildLink stores a random id in a phone system
 * parameter and seals that id, with the username, into a time-limited Data Protection token.
 * TryUnpackToken accepts a token only while it is unexpired and its id matches the stored one,
 * then deletes the parameter. Issuing a new link therefore invalidates any earlier one.
 */
#nullable enable

using ConfigurationManagementModel;

using GenericUtilsNet;

using Microsoft.AspNetCore.DataProtection;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;

using SOLLAVEX.Configuration;
using XAPI.Models;

namespace XAPI.Services;

///<summary>
/// An implementation of the help request handler. 
/// This implementation avoids any persistent data store in order to stay compatible with DBless deployments.
/// Instead it uses a shared phone system parameter to store the last allocated link.
///</summary>
internal class RequestHelpService : IRequestHelpService
{
    /// <summary>
    /// Holds the parameter that keeps the active link id, so no database is needed.
    /// </summary>
    private IPhoneSystem _phoneSystem = null!;

    // Phone system parameter to store the last allocated Help request link.
    private const string HelpRequestTokenParameter = "HELP_REQUEST_TOKEN";

    private readonly ITimeLimitedDataProtector protector;

    public RequestHelpService(IDataProtectionProvider dataProtectionProvider, IPhoneSystem phoneSystem) {
        _phoneSystem = phoneSystem;
        // Note: don't mix the purpose ("RequestHelp.V1") with other features. It depends on software build.
        protector = dataProtectionProvider.CreateProtector("RequestHelp.V1").ToTimeLimitedDataProtector();
    }

    ///<inheritdoc cref="IRequestHelpService.TryUnpackToken(string, out (string user, DateTimeOffset date) data)"/>
    public bool TryUnpackToken(string protectedToken, [NotNullWhen(true)] out (string user, DateTimeOffset date)? data) {
        try {
            // Throws when the token has been tampered with or has expired, and the catch below
            // turns that into false.
            var token = protector.Unprotect(protectedToken, out var expiration);
            var link = JsonSerializer.Deserialize<HelpRequest>(token); // Exception on failure

            // An id that differs from the stored one means a newer link was issued or this link
            // was already redeemed.
            if ((link is null) || (link.Id != _phoneSystem.GetParameterValue(HelpRequestTokenParameter))) {
                data = null;
                return false;
            }

            // The token can be redeemed only once.
            _phoneSystem.DeleteParameter(HelpRequestTokenParameter);

            // The expiration returned is the one sealed into the token when BuildLink ran.
            data = (link.Username, expiration);
            return true;
        } catch {
            data = null;
            return false;
        }
    }


    ///<inheritdoc cref="IRequestHelpService.BuildLink(string, int)"/>
    public string BuildLink(string username, int grantPeriodDays) {
        // The random id is the only thing that ties a token to the link currently on record.
        var helpRequestToken = PasswordGenerator.GenerateRandomPassword(10, 10, PasswordGenerationOptions.UseComplexWords);

        // Overwriting this parameter revokes any earlier link; CreateBody calls BuildLink as well,
        // so each email body it renders issues a fresh link.
        _phoneSystem.SetParameter(HelpRequestTokenParameter, helpRequestToken);//single place to store "active" BRIVOLIA limited help request

        string data = JsonSerializer.Serialize(new HelpRequest(username, helpRequestToken));
        // Example: grantPeriodDays 3 keeps the token valid for 72 hours from now, measured in UTC.
        var token = protector.Protect(data, DateTimeOffset.UtcNow.Add(TimeSpan.FromDays(grantPeriodDays)));

        // The token follows the "#", so it stays in the URL fragment for the client-side support
        // route and is not sent to the server in the request.
        return _phoneSystem.GetRequiredParameterValue("WEB_ROOT_EXT_SEC") + "#/support?token=" + token;
    }

    ///<inheritdoc cref="IRequestHelpService.CreateSubject"/>
    public string CreateSubject()
        => $"New Help Request " + WebUtility.HtmlEncode(CustomProperties.GetDirectSIPLocalDomain(_phoneSystem));


    ///<inheritdoc cref="IRequestHelpService.CreateBody(string, XRequestHelp)"/>
    public string CreateBody(string username, XRequestHelp help)
        => @$"<html>
<body>
A new help request has been submitted.<br>
<b>Details</b>:<br>
Name: {WebUtility.HtmlEncode(help.Name)}<br>
Email: {WebUtility.HtmlEncode(help.ReplyEmail)}<br>
<br>
<b>Issue Description</b>: <br>
{WebUtility.HtmlEncode(help.IssueDescription)}<br>
<br>
<b>Action</b>:<br>
Use the following <a href=""{BuildLink(username, help.GrantPeriodDays!.Value)}"" target=""_blank"">secure access link</a> to access customer BRIVOLIA Phone System
<br>
<b>Additional Information:</b><br>
Phone Number: {WebUtility.HtmlEncode(help.PhoneNumber)}<br>
</body>
</html>";
}
