// Part of the SQL Server stand-in: a connection to the SQLite file named by "Data Source"; when that
// file does not exist yet it is created from the T-SQL script named by "Schema".
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerConnection : DbConnection
    {
        private static readonly object creating = new object();
        private string connectionString = "";
        internal SqliteConnection Inner = new SqliteConnection();

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        /// <summary>
        /// Always "main" here; SqlConnection reports the database named in the connection string or
        /// chosen by ChangeDatabase.
        /// </summary>
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        /// <summary>
        /// Does nothing here; SqlConnection.ChangeDatabase switches the open connection to another
        /// database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
        }

        public override void Open()
        {
            DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string file = resolve(settings["Data Source"].ToString());
            lock (creating)
            {
                bool isNew = !File.Exists(file);
                Inner.ConnectionString = "Data Source=" + file + ";Version=3;Default Timeout=30";
                Inner.Open();
                SqlFunctions.Register();
                if (isNew)
                {
                    try
                    {
                        createFromScript(resolve(settings["Schema"].ToString()));
                    }
                    catch (Exception)
                    {
                        Inner.Close();
                        File.Delete(file);
                        throw;
                    }
                }
            }
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return Inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }

        private static string resolve(string path)
        {
            string dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            return path.Replace("|DataDirectory|", dataDirectory.TrimEnd('/', '\\') + "/");
        }

        private void createFromScript(string script)
        {
            using (SqliteCommand command = Inner.CreateCommand())
            {
                command.CommandText = "create table sys_procedures (name varchar(128) primary key, definition text)";
                command.ExecuteNonQuery();
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    Match procedure = Regex.Match(batch, @"^\s*CREATE\s+PROC(EDURE)?\s+\[?(?:dbo\]?\.\[?)?(\w+)", RegexOptions.IgnoreCase);
                    if (procedure.Success)
                    {
                        command.CommandText = "insert into sys_procedures (name, definition) values (@name, @definition)";
                        command.Parameters.Add(new SqliteParameter("@name", procedure.Groups[2].Value.ToLowerInvariant()));
                        command.Parameters.Add(new SqliteParameter("@definition", batch));
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();
                    }
                    else if (batch.Trim() != "")
                    {
                        command.CommandText = SqlTranslator.Translate(batch);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }
    }
}
