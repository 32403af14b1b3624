/*
 * Contract that fills contact details on the client for a given email address.
 */
using MyPhoneServer.Http;
using HttpClient = MyPhoneServer.Http.HttpClient;

namespace ManagementConsoleJS.MyPhone.Click2Talk
{
    public interface IClick2TalkContactHandler
    {
        void FillContact(HttpClient client, string email);
    }
}
