/*
 * The tests change the user's own data through requests: favourites, the welcome email flag, the
 * web client password, and system parameters and rights. They also check requests the dispatcher
 * refuses. Objects and parameters set for a test are put back or removed in finally blocks. The
 * welcome email test additionally starts the maintenance task against a local SMTP inbox to follow
 * the flag through to a sent mail.
 */
using _BRIVOLIA.Mail;
using ExtensionUtils.Passwords;
using Microsoft.Extensions.Logging.Abstractions;
using MyPhone.Notifications;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part049;

/// <summary>The user's own settings and the requests the dispatcher refuses.</summary>
[Collection(Part067.ManagementConsoleCollection.Name)]
public class SettingsTests
{
    [Fact]
    public async Task FavouritesInsertAndDeleteChangeTheOwnersFavouritesGroup()
    {
        await using var a = await Client.LogIn();
        var b = Users.Make("fav-b");
        // The favourites group is named "___FAVORITES___" followed by the owner's number.
        var group = "___FAVORITES___" + a.Number;
        try
        {
            // The request inserts b and the owner's own number, but only b is asserted to be a
            // member.
            var ack = await a.Request<ResponseAcknowledge>(new RequestUpdateFavorites { Action = ActionType.Inserted, ExtensionNumbers = { b, a.Number } });
            Assert.True(ack.Success, ack.Message);
            var members = PhoneSystem.Root.GetGroupByName(group).GroupMembers.Select(m => m.DN.Number).ToArray();
            Assert.Contains(b, members);

            ack = await a.Request<ResponseAcknowledge>(new RequestUpdateFavorites { Action = ActionType.Deleted, ExtensionNumbers = { b } });
            Assert.True(ack.Success, ack.Message);
            Assert.DoesNotContain(b, PhoneSystem.Root.GetGroupByName(group).GroupMembers.Select(m => m.DN.Number));
        }
        finally
        {
            PhoneSystem.Root.GetGroupByName(group)?.Delete();
            PhoneSystem.Root.GetDNByNumber(b)?.Delete();
        }
    }

    [Fact]
    public async Task RequestWithoutAHandlerGetsAFailedAcknowledge()
    {
        await using var a = await Client.LogIn();
        // a server-to-client message has a slot in the envelope but no handler
        var reply = Assert.IsType<ResponseAcknowledge>(await a.Channel.RequestAsync(new ResponseServerTime()));
        Assert.False(reply.Success);
        // The failed acknowledge carries error code 1.
        Assert.Equal(1, reply.ErrorCode);
    }

    [Fact]
    public async Task OneTimeLoginIsRefused()
    {
        await using var a = await Client.LogIn();
        var reply = await a.Request<ResponseAcknowledge>(new RequestOneTimeLogin());
        Assert.False(reply.Success);
        Assert.Contains("disabled", reply.Message);
    }

    [Fact]
    public async Task WelcomeEmailIsRequestedOnlyForAUserWithAnAddressAndMailedByTheMaintenanceProgram()
    {
        var email = $"welcome.{Guid.NewGuid():N}@test.local";
        // The extension gets a unique address at login, and the request below succeeds only
        // because of it.
        await using var a = await Client.LogIn(e => e.EmailAddress = email);
        var ack = await a.Request<ResponseAcknowledge>(new RequestWelcomeEmail());
        Assert.True(ack.Success, ack.Message);
        // The request only sets REQUEST_WELCOME_EMAIL to "1"; the mail itself is sent later by the
        // sender.
        Assert.Equal("1", PhoneSystem.Root.GetDNByNumber(a.Number).GetPropertyValue("REQUEST_WELCOME_EMAIL"));

        // the maintenance program (025) mails the request through the SMTP server of the settings
        using var inbox = new Part025.SmtpInbox();
        using (Fixtures.Parameters(("MAIL_SERVER_TYPE", "Custom"), ("MLSRVADDR", "127.0.0.1"), ("MLSRVPORT", inbox.Port.ToString()),
                   ("MLFROMADDR", "pbx@test.local"),
                   ("MAILTEMPLATE_EXTWELCOME_DEFAULT", "<mail><subject>Welcome</subject><body>Your extension is %%EXTNUMBER%%.</body></mail>")))
        {
            var ps = MyPhoneHost.Get<IPhoneSystem>();
            using var models = new _torreLin.ObjectModelManager.ObjModelManager(ps, NullLogger<_torreLin.ObjectModelManager.ObjModelManager>.Instance);
            // The sender uses the host's phone system and mail service and runs until StopAsync in
            // the finally block.
            var sender = new _torreLin.OtherTasks.WelcomeEmailSender(ps, models, MyPhoneHost.Get<IMailSenderService>(),
                NullLogger<_torreLin.OtherTasks.WelcomeEmailSender>.Instance);
            await sender.StartAsync(CancellationToken.None);
            try
            {
                var mail = await Fixtures.Until(() => Task.FromResult(inbox.Messages.FirstOrDefault(m => m.To == email).Data), m => m != null);
                Assert.Contains("Your extension is " + a.Number, mail);
            }
            finally
            {
                await sender.StopAsync(CancellationToken.None);
            }
        }

        // b logs in with no email address, so its request is refused and its flag is not set to
        // "1".
        await using var b = await Client.LogIn();
        var refused = await b.Request<ResponseAcknowledge>(new RequestWelcomeEmail());
        Assert.False(refused.Success);
        Assert.NotEqual("1", PhoneSystem.Root.GetDNByNumber(b.Number).GetPropertyValue("REQUEST_WELCOME_EMAIL"));
    }

    [Fact]
    public async Task WebClientPasswordIsChangedWhenTheOldOneIsRight()
    {
        await using var a = await Client.LogIn(e => e.SetUserPassword(PhoneSystem.Root, "OldPassw0rd49"));
        using var allowed = Fixtures.Parameters(("ALLOW_CHANGE_PASSWORDS", "1"));
        // the server takes the parameter in on its own thread
        var ack = await Fixtures.Until(() => a.Request<ResponseAcknowledge>(new RequestChangeWebClientPassword { OldPassword = "Wrong", NewPassword = "NewPassw0rd49" }),
            r => r.Message != null && r.Message.Contains("Old password"));
        Assert.False(ack.Success, ack.Message);

        ack = await a.Request<ResponseAcknowledge>(new RequestChangeWebClientPassword { OldPassword = "OldPassw0rd49", NewPassword = "NewPassw0rd49" });
        Assert.True(ack.Success, ack.Message);
        var ext = (Extension)PhoneSystem.Root.GetDNByNumber(a.Number);
        // The new password validates and the old one no longer does.
        Assert.True(ext.ValidateUserPassword(PhoneSystem.Root, "NewPassw0rd49"));
        Assert.False(ext.ValidateUserPassword(PhoneSystem.Root, "OldPassw0rd49"));
    }

    [Fact]
    public async Task SystemParametersAndRightsOfAPlainUser()
    {
        await using var a = await Client.LogIn();
        // parameters a running system has, set for this test and put back after it
        var names = new[] { "CUSTOM1NAME", "DOWNLOADS_URL", "WEB_ROOT_LOCAL_SEC" };
        // The old values are saved in the same order as names, for restoring.
        var old = names.Select(PhoneSystem.Root.GetParameterValue).ToArray();
        try
        {
            PhoneSystem.Root.SetParameter("DOWNLOADS_URL", "https://127.0.0.1/downloads/");
            PhoneSystem.Root.SetParameter("WEB_ROOT_LOCAL_SEC", "https://127.0.0.1:5001/");
            PhoneSystem.Root.SetParameter("CUSTOM1NAME", "Custom49");
            var parameters = await a.Request<ResponseSystemParameters>(new RequestGetSystemParameters());
            Assert.Equal("Custom49", parameters.Custom1Name);
            // the phone system's public host: that of its external web address
            Assert.Equal(new Uri(PhoneSystem.Root.GetParameterValue("WEB_ROOT_EXT_SEC")).Authority, parameters.PbxExternalHost);
        }
        finally
        {
            for (var i = 0; i < names.Length; i++)
                PhoneSystem.Root.SetParameter(names[i], old[i] ?? "");
        }
        // Rights are read after the parameters are restored; a plain user may not modify the
        // company book.
        var rights = await a.Request<ResponseGetMyRights>(new RequestGetMyRights());
        Assert.False(rights.CanModifyCompanyBook);
    }
}
