/*
 * Declares clearing an extension's mandatory and optional data, deleting recordings and wakeup
 * calls, and the tasks run when an extension is deleted.
 */
namespace _BRIVOLIA.UserData;

using System.Threading.Tasks;
using SOLLAVEX.Configuration;

public interface IUserDataService
{
    Task ClearMandatoryData(Extension ext, bool doSave = true);

    Task[] ClearOptionalData(string number, int extId, string cntImage);

    Task DeleteRecordings(string number);

    void DeleteWakeupCall(string number);

    Task[] TasksOnExtensionDelete(DN ext);
}
