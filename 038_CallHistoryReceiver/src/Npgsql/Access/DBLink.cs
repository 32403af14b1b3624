/*
 * DBValue referring to another DBRecord; ToString reads its current primary key, not the key
 * captured at construction.
 */
namespace Npgsql.Access
{
    internal class DBLink : DBValue
    {
        public DBRecord Ref { get; }
        public bool Saved { get; set; }
        public DBLink(DBRecord rec) : base((long)rec.PrimaryKey)
        {
            Ref = rec;
        }

        public override string ToString()
        {
            return Ref.PrimaryKey.ToString();
        }
    }

}
