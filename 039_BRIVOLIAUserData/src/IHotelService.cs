/*
 * Declares operations keyed by number: assigning and clearing names, in synchronous and
 * asynchronous forms that record who performed them and from which IP. It also declares reading,
 * setting and deleting wakeup calls.
 */
namespace _BRIVOLIA.UserData;

using System;
using SOLLAVEX.Configuration;

public interface IHotelService
{
    void DeleteWakeupCall(string number);
    void Assign(string number, string firstName, string lastName, bool nameOnly, string performedBy, string ipAddress);
    Task AssignAsync(string number, AssignInfo assignInfo, bool nameOnly, string performedBy, string ipAddress);
    void Clear(string number, string performedBy, string ipAddress);
    Task ClearAsync(string number, string performedBy, string ipAddress);
    DateTime? GetWakeupCall(string number, ref string status);
    bool SetWakeupCall(string number, DateTime utc, bool fromPms);
}
