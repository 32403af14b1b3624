/*
 * Cache of IClient objects by string key; TryGet's nullable return means a lookup may yield null.
 */
using MyPhoneServer.Common;

namespace ManagementConsoleJS.MyPhone
{
    public interface IMyPhoneSessionCache
    {
        IClient? TryGet(string key);
        void Set(string key, IClient client);
        void Remove(string key);
    }
}
