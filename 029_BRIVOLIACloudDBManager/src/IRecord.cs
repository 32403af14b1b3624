/*
 * Read-only result record: values by column name, plus field count and field names by index.
 */
namespace _BRIVOLIACloudDBManager
{
    public interface IRecord
    {
        object this[string key] { get; }

        int FieldCount
        {
            get;
        }

        string FieldName(int index);
    }
}
