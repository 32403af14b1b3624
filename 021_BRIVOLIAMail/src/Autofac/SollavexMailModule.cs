/*
 * Registers the mail senders as singletons and SmtpMail per resolve. SmtpClient is externally
 * owned, so the container never disposes it, and SmtpMail disposes each client its factory
 * creates.
 */
using Autofac;

using MailKit.Net.Smtp;

namespace _BRIVOLIA.Mail.Autofac;

public class SollavexMailModule : Module
{
    protected override void Load( ContainerBuilder builder )
    {
        base.Load( builder );
        builder.RegisterType<MailSenderService>().As<IMailSenderService>().SingleInstance();
        builder.RegisterType<GraphMailSender>().As<IGraphMailSender>().SingleInstance();
        builder.RegisterType<GoogleWorkspaceMailSender>().As<IGoogleWorkspaceMailSender>().SingleInstance();
        builder.RegisterType<SmtpMail>().AsSelf();
        builder.RegisterType<SmtpClient>().As<ISmtpClient>().ExternallyOwned();
    }
}
