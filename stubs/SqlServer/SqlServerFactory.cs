// Stand-in for Microsoft SQL Server, which cannot be had here: an ADO.NET provider that keeps the
// database in a SQLite file (storage and SQL engine: Mono.Data.Sqlite over Debian's libsqlite3) and
// takes the T-SQL the site sends. Registered in Web.config under system.data/DbProviderFactories.
using System.Data.Common;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new System.Data.SqlClient.SqlParameter();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new SqlServerDataAdapter();
        }
    }

    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }
}
