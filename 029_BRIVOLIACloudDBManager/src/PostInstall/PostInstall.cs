/*
 * Factory delegate that builds an IDBConnection from DBConnectionParams.
 */
using Npgsql;

namespace PostInstall
{
    public delegate _BRIVOLIACloudDBManager.IDBConnection CreateDBConnection(DBConnectionParams config);
}
