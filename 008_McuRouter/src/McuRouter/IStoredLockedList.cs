/*
 * A keyed list of JSON-convertible items that is itself convertible and can be saved to or loaded
 * from a file.
 */
using Newtonsoft.Json.Linq;
namespace McuRouter
{
    public interface IStoredLockedList : IJsonConvertible
    {
        Task Add(string key, IJsonConvertible item);
        Task Remove(string key);
        Task Clear();
        Task SaveToFile();
        Task LoadFromFile();
    }
}
