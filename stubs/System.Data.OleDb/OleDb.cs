// Stand-in for OLE DB, which Mono does not implement: hands the SQL on to Mono's own SQLite provider.
// The connection string's Data Source is the SQLite database file; Provider and the other keys are ignored.
using System.Data.Common;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly DbConnection Connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();

        public OleDbConnection(string connectionString)
        {
            var given = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Connection.ConnectionString = new DbConnectionStringBuilder { ["Data Source"] = given["Data Source"] }.ConnectionString;
        }

        public void Open()
        {
            Connection.Open();
        }
    }

    public class OleDbCommand : IDisposable
    {
        readonly DbCommand command;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            command = connection.Connection.CreateCommand();
            command.CommandText = cmdText;
        }

        public object ExecuteScalar()
        {
            return command.ExecuteScalar();
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }
}
