/*
 * The statements a record runs: on the first pass one INSERT of all its values, returning the new
 * key; afterwards an UPDATE of the links to records that had no key yet when it was inserted.
 * Values are SQL literals already (DBValue), so they are written as they are.
 */
namespace Npgsql.Access
{
    using System.Collections.Generic;
    using System.Linq;

    internal abstract partial class DBRecord
    {
        private string BuildInsertSQL()
        {
            var values = new List<string>();
            foreach (var (name, value) in Params)
            {
                // A link to a record that is not saved yet is written as NULL and set later by
                // the update.
                if (value is DBLink link)
                {
                    link.Saved = link.Ref.PrimaryKey != 0;
                    values.Add(link.Saved ? link.ToString() : "NULL");
                }
                else
                    values.Add(value.ToString());
            }
            return $"INSERT INTO {Table} ({string.Join(", ", Params.Keys)}) VALUES ({string.Join(", ", values)}) RETURNING {_pk_name}";
        }

        /// <summary>
        /// Null when every link has been written.
        /// </summary>
        private string? BuildUpdateSQL()
        {
            var links = Params.Where(p => p.Value is DBLink link && !link.Saved && link.Ref.PrimaryKey != 0).ToList();
            if (links.Count == 0)
                return null;
            foreach (var p in links)
                ((DBLink)p.Value).Saved = true;
            return $"UPDATE {Table} SET {string.Join(", ", links.Select(p => p.Key + " = " + p.Value))} WHERE {_pk_name} = {PrimaryKey}";
        }
    }
}
