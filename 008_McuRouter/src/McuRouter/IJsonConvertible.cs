/*
 * Lets an object write its state to a JSON object and read it back, both asynchronously.
 */
using Newtonsoft.Json.Linq;
namespace McuRouter
{
    public interface IJsonConvertible
    {
        Task<JObject> ToJsonConvertibleAsync();
        Task FromJsonConvertibleAsync(JObject jo);
    }
}
