/*
 * Database access contract that exposes the Npgsql connection; Execute passes result records to
 * readAction, which PromptSetImporter uses to capture a generated key.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Npgsql;

namespace _BRIVOLIACloudDBManager
{
    public interface IDBConnection
    {
        NpgsqlConnection Connection { get; }
        object ExecuteScript(string sqlQuery, IDictionary<string, object> parameters = null);
        void Execute(string sqlQuery, IDictionary<string, object> parameters, Action<IRecord> readAction);
    }
}
