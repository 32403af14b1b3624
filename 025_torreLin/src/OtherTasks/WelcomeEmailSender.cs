/*
 * Mails the welcome template (MAILTEMPLATE_EXTWELCOME) to each extension whose REQUEST_WELCOME_EMAIL
 * property is "1" (set when the extension is made), then clears the request, so each welcome goes out
 * once. The extensions are looked at when the service starts and whenever one is inserted or updated.
 * An extension without an e-mail address keeps its request until it has one; a failed mail keeps it
 * for the next change or start.
 */
using _BRIVOLIA.Mail;
using _torreLin.ObjectModelManager;
using ExtensionUtils;
using Microsoft.Extensions.Hosting;
using SOLLAVEX.Configuration;

namespace _torreLin.OtherTasks;

internal class WelcomeEmailSender(IPhoneSystem phoneSystem, IObjectModelManager objectModelManager, IMailSenderService mailSenderService,
    ILogger<WelcomeEmailSender> logger) : IHostedService
{
    public const string RequestProperty = "REQUEST_WELCOME_EMAIL";
    private readonly SemaphoreSlim _sending = new(1);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        objectModelManager.ExtensionChanged += OnExtensionChanged;
        _ = SendAll(phoneSystem.GetExtensions().Select(e => e.Number).ToArray());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        objectModelManager.ExtensionChanged -= OnExtensionChanged;
        return Task.CompletedTask;
    }

    private void OnExtensionChanged(NotificationEventArgs args, UpdateOperation operation)
    {
        if (operation != UpdateOperation.Deleted && args.ConfObject is Extension ext && ext.GetPropertyValue(RequestProperty) == "1")
            _ = SendAll([ext.Number]);
    }

    private async Task SendAll(string[] numbers)
    {
        await _sending.WaitAsync();
        try
        {
            foreach (var number in numbers)
                await Send(number);
        }
        finally
        {
            _sending.Release();
        }
    }

    private async Task Send(string number)
    {
        try
        {
            if (phoneSystem.GetDNByNumber(number) is not Extension ext || ext.GetPropertyValue(RequestProperty) != "1" || string.IsNullOrEmpty(ext.EmailAddress))
                return;
            var template = MailTemplateFuncs.LoadMailTemplate(ext, phoneSystem, "EXTWELCOME");
            var message = MailTemplateSender.PrepareMessage(template, x => x switch
            {
                "%%EXTNUMBER%%" => ext.Number,
                "%%EXTFIRSTNAME%%" => ext.FirstName,
                "%%EXTLASTNAME%%" => ext.LastName,
                "%%EXTEMAIL%%" => ext.EmailAddress,
                _ => ""
            }, ext.EmailAddress, out _);
            message.GroupNumber = ext.GetPrimaryGroup()?.Number;
            await mailSenderService.SendMailAsync(message);
            ext.DeleteProperty(RequestProperty);
            ext.Save();
            logger.LogInformation("Welcome mail sent to extension {Number} ({Email})", ext.Number, ext.EmailAddress);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Welcome mail to extension {Number} failed", number);
        }
    }
}
