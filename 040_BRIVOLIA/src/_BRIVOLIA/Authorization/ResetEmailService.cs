/*
 * Handles a password-reset request from start to finish. It resolves the given email to exactly
 * one extension number and rejects accounts without an email. It also rejects roles that need an
 * allow-listed IP when the caller's IP is not on the list. Requests are rate-limited per extension
 * through timestamps kept in a memory cache, and then the reset mail is started.
 * SendResetPasswordEmail drives the flow under a one-slot semaphore, takes the account and role
 * facts from GetEmailAndUsername, and launches ResetEmail without awaiting it. ResetEmail fills
 * the PASSWORDRECOVERY template with the reset links, SIP domain, caller IP and a first name, then
 * hands the message to the mail sender.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;
using ConfigurationManagementModel;

using Microsoft.Extensions.Caching.Memory;

using Microsoft.Extensions.Logging;

using _BRIVOLIA.Mail;

using ExtensionUtils;
using ExtensionUtils.Passwords;
using GenericUtilsNet;

using System.Security.Authentication;
using System.Diagnostics.CodeAnalysis;


namespace _BRIVOLIA.Authorization;

using Extension = SOLLAVEX.Configuration.Extension;

/// <summary>
/// Owns the semaphore, so it must be disposed to release it; every other dependency is injected and
/// not owned here.
/// </summary>
public sealed class ResetEmailService : IResetEmailService, IDisposable
{
    private readonly IPhoneSystem _phoneSystem;
    private readonly IMailSenderService _mailSenderService;
    private readonly IResetPasswordLinkService _resetPasswordLinkService;

    private readonly IMemoryCache _memoryCache;
    private readonly TimeProvider _timeService;
    private readonly ILogger<ResetEmailService> _logger;

    private readonly IUserGroupRolesService _userGroupRolesService;
    private readonly IExtensionEmailUniqueService _extensionByEmail;


    private readonly IWhitelistService _managementConsoleWhitelistService;

    public ResetEmailService(IPhoneSystem phoneSystem,
        IMailSenderService mailSenderService,
        IResetPasswordLinkService resetPasswordLinkService,
        IMemoryCache memoryCache,
        TimeProvider timeService,
        ILogger<ResetEmailService> logger,
        IUserGroupRolesService userGroupRolesService,
        IExtensionEmailUniqueService extensionByEmail,
        IWhitelistService managementConsoleWhitelistService)

    {
        _phoneSystem = phoneSystem;
        _mailSenderService = mailSenderService;
        _resetPasswordLinkService = resetPasswordLinkService;
        _memoryCache = memoryCache;
        _timeService = timeService;
        _logger = logger;
        _userGroupRolesService = userGroupRolesService;
        _extensionByEmail = extensionByEmail;
        _managementConsoleWhitelistService = managementConsoleWhitelistService;
    }

    /// <summary>
    /// Single slot, so only one reset request runs at a time; this keeps the read, count and write
    /// of a user's cache entry in SendResetPasswordEmail from interleaving with another request.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new(initialCount: 1);



    /// <summary>
    /// Because it is async void, it returns to its caller at the first incomplete await, and any
    /// exception, including a missing template, is only logged, never reported back.
    /// </summary>
    async void ResetEmail(string username, string email, string originatorIp)
    {

        try
        {
            // A null dn selects the system-wide template instead of the extension's; when dn is
            // set, the using keeps it open until the mail has been handed over.
            using var dn = _phoneSystem.GetDNByNumber(username);
            string emailHtml;
            SollavexMessage msg;
            if (dn != null)
            {
                emailHtml = MailTemplateFuncs.GetMailTemplate(dn, _phoneSystem, "PASSWORDRECOVERY") ?? throw new Exception("PASSWORDRECOVERY template not found");
            }
            else
            {
                emailHtml = MailTemplateFuncs.GetMailTemplate(_phoneSystem, "PASSWORDRECOVERY") ?? throw new Exception("PASSWORDRECOVERY template not found");
            }

            var (local, remote) = _resetPasswordLinkService.GenerateLinks(username);

            // Both marked blocks are cut out before parsing, so their contents never reach the
            // mail.
            emailHtml = MailTemplateSender.RemoveMarkedBlock(emailHtml, "%%IF_TWO_LINKS_START%%", "%%IF_TWO_LINKS_END%%");
            emailHtml = MailTemplateSender.RemoveMarkedBlock(emailHtml, "%%APP_TARGET_MC_START%%", "%%APP_TARGET_MC_END%%");

            var emailxml = SafeXDocument.Parse(emailHtml);

            var sipdomain = _phoneSystem.GetParameterValue("SIPDOMAIN");

            // Placeholder resolver passed to PrepareMessage; any marker not listed here becomes an
            // empty string, and the first name falls back to username when dn is not an extension.
            string Df(string x)
            {
                if (x == "%%SIPDOMAIN%%")
                {
                    return sipdomain;
                }
                else
                  if (x == "%%RECOVERY_LOCAL_LINK%%")
                {
                    return local;
                }
                else
                  if (x == "%%IP_ADDR%%")
                {
                    return originatorIp;
                }
                else
                  if (x == "%%RECOVERY_EXTERNAL_LINK%%")
                {
                    return remote;
                }
                else
                  if (x == "%%EXTFIRSTNAME%%")
                {
                    if (dn is Extension e)
                    {
                        return e.FirstName;
                    }
                    else
                    {
                        return username;
                    }
                }

                return "";
            }




            msg = MailTemplateSender.PrepareMessage(emailxml, Df, email, out var _);

            // Null when dn is not an extension or the extension has no primary group.
            msg.GroupNumber = (dn as Extension)?.GetPrimaryGroup()?.Number;
            await _mailSenderService.SendMailAsync(msg);

        }
        catch (Exception x)
        {
            _logger.LogError(x, "Reset password email sent failed");
        }
    }



    /// <summary>
    /// Treats the input as an email address and resolves it to an extension number. Zero or several
    /// matches, a non-extension DN, or no web client access all return a null extension and email,
    /// which the caller reports as WrongConfiguration. The returned extension stays open for the
    /// caller to dispose; rejected paths dispose it here.
    /// </summary>
    private (Extension? extension, string? email, string username, bool accessRestricted) GetEmailAndUsername(string username)
    {
        string[] numbers = _extensionByEmail.GetNumbersByEmail(username);
        if (numbers.Length != 1)
        {
            return (null, null, username, false);
        }

        username = numbers[0];
        var dn = _phoneSystem.GetDNByNumber(username);
        if (dn is not Extension ext)
        {
            dn?.Dispose();
            return (null, null, username, false);
        }

        string role = _userGroupRolesService.GetExtensionRole(ext).role;

        const string OWNER_ROLE_ID = "system_owners";
        const string ADMIN_ROLE_ID = "system_admins";
        const string USER_ROLE_ID = "users";
        const string RECEPTIONIST_ROLE_ID = "receptionists";

        var isOwner = role == OWNER_ROLE_ID || role == ADMIN_ROLE_ID;

        if (!ext.GetAccessWebClient())
        {
            ext.Dispose();
            return (null, null, username, false);
        }

        var isMultiCompany = _phoneSystem.IsMultiCompanyMode();
        // Owners and admins always need an allow-listed IP; in single-company mode so does every
        // role except users and receptionists. Example: a receptionist is never restricted, while
        // a role outside the four constants is restricted only when multi-company mode is off.
        var accessRestricted = isOwner || (!isMultiCompany && role != USER_ROLE_ID && role != RECEPTIONIST_ROLE_ID);

        return (ext, ext.EmailAddress, username, accessRestricted);
    }

    /// <summary>
    /// Success only means the mail was started, because ResetEmail runs unawaited; the other
    /// outcomes are WrongConfiguration and TooManyRequests.
    /// </summary>
    public async Task<Models.ResetPasswordResult> SendResetPasswordEmail(string userName, string originatorIp, CancellationToken cancellationToken)
    {

        // If the token is cancelled while waiting, the exception is thrown before the try block,
        // so the finally that releases the semaphore does not run.
        await semaphore.WaitAsync(cancellationToken);
        try
        {
            var (extension, email, username, accessRestricted) = GetEmailAndUsername(userName);


            // The originator IP must parse as an address; the result only matters when
            // accessRestricted is true.
            var isWhiteListed = _managementConsoleWhitelistService.IsWhitelisted(IPAddress.Parse(originatorIp));

            if (string.IsNullOrEmpty(email))
            {
                _logger.LogTrace("Email is not specified for {Username}", username);
                extension?.Dispose();
                return Models.ResetPasswordResult.WrongConfiguration;
            }

            if (accessRestricted && !isWhiteListed)
            {
                _logger.LogTrace("Whitelist required for {Username}", username);
                extension?.Dispose();
                return Models.ResetPasswordResult.WrongConfiguration;
            }

            const string CACHE_KEY_TEMPLATE = "RESET_PASSWORD_";
            // Keyed by the resolved extension number, so different inputs that resolve to the same
            // extension share one limit.
            var cacheKey = CACHE_KEY_TEMPLATE + username;

            var dates = (_memoryCache.TryGetValue(cacheKey, out var value) && value is DateTimeOffset[] array)
                ? array
                : [];

            var now = _timeService.GetUtcNow();
            var requestPeriod = TimeSpan.FromMinutes(CustomProperties.GetRestorePasswordRequestPeriodInMinutes(_phoneSystem));
            var requestCount = CustomProperties.GetRestorePasswordRequestCount(_phoneSystem);
            // Counts the timestamps inside the sliding window. Example: with a 10-minute period
            // and a count of 3, cached times of now-12, now-5 and now-2 give 2, so the request
            // passes; a third recent time would give 3 and return TooManyRequests without
            // recording this attempt.
            var oldestDateIndex = dates.Count(d => d >= now - requestPeriod);

            if (oldestDateIndex >= requestCount)
            {
                _logger.LogTrace("Too many reset password requests for {Username}", username);
                extension?.Dispose();
                return Models.ResetPasswordResult.TooManyRequests;
            }

            var oldestDate = now - requestPeriod;
            // Drops times older than the window and appends this request. Continuing the example,
            // the entry becomes now-5, now-2 and now, and it expires at now-5 plus 10 minutes,
            // when its oldest kept time leaves the window.
            DateTimeOffset[] toKeepInCache = [.. dates.Where(date => date >= oldestDate), now];
            _memoryCache.Set(cacheKey, toKeepInCache, toKeepInCache.Min().Add(requestPeriod));


            if (extension is null)
            {
                _logger.LogTrace("Extension not found for Webclient restore email");
                return Models.ResetPasswordResult.WrongConfiguration;
            }

            _logger.LogTrace("About to send Webclient restore email");
            // Not awaited: control comes back here at the first incomplete await inside
            // ResetEmail.
            ResetEmail(username, email, originatorIp);

            extension.Dispose();

            return Models.ResetPasswordResult.Success;
        }

        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// Disposes only the semaphore; the injected services belong to their providers.
    /// </summary>
    public void Dispose()
    {
        semaphore.Dispose();
    }
}
