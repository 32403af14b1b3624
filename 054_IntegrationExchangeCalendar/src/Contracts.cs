/*
 * Contracts for a resyncable calendar service, the Exchange connection settings, and the per-user
 * sync unit that the notifier calls on every change and on every reconnect.
 */
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;

namespace Integration.Exchange.Calendar
{
    public interface ICalendarSyncService
    {
        void Resync();
        Task Complete();
    }

    public interface IExchangeCredentials
    {
        ExchangeCredentials Credentials { get; }
        string ServerURL { get; }
        ExchangeVersion Version { get; }
    }

    internal interface IUserCalendarSync
    {
        void Sync();
        Task Complete();
        string Email { get; }
    }
}
