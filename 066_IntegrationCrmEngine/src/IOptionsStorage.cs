/*
 * Named string settings with defaults, persisted by Save, plus PBX options.
 */
namespace Integration.Crm.Engine
{
    public interface IOptionsStorage
    {
        void SetValue(string name, string value);

        string GetValue(string name, string defaultValue = null);

        void Save();

        IPbxOptions PbxOptions { get; }
    }
}
