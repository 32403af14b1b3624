/*
 * Contract that fills contact details on the client for a given email address.
 */
using MyPhoneServer.Http;

namespace ManagementConsoleJS.MyPhone.Click2Talk
{
    public interface IClick2TalkContactHandler
    {
        void FillContact(HttpClient client, string email);
    }
}
