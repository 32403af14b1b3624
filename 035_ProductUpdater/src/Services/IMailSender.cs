/*
 * Sends one mail with optional attachment files and returns a bool result.
 */
using System.Diagnostics.CodeAnalysis;

namespace ProductUpdater.Services;

public interface IMailSender
{
    Task<bool> SendMailAsync(string subject, string body, string mailTo, string[]? mailAttachmentFiles = null);
}
