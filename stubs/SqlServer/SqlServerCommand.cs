// Part of the SQL Server stand-in: takes SQL Server's own parameter type (SqlParameter) and runs T-SQL text on SQLite after SqlTranslator rewrites it, and runs
// stored procedures kept in sys_procedures: "SET @out = (expr)" fills an output parameter, and the
// other statements give the result sets.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerCommand : DbCommand
    {
        private SqlServerConnection connection;
        private readonly DbParameterCollection parameters = new SqlCommand().Parameters;

        public override string CommandText { get; set; }
        /// <summary>
        /// Starts at 0 and is never applied here; SqlCommand defaults to 30 seconds and stops a
        /// command that runs longer.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SqlServerConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing here; SqlCommand.Cancel asks the server to cancel the running command.
        /// </summary>
        public override void Cancel()
        {
        }

        /// <summary>
        /// Does nothing here; SqlCommand.Prepare prepares the command on the server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlParameter();
        }

        public override int ExecuteNonQuery()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.RecordsAffected;
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            string text = CommandType == CommandType.StoredProcedure ? runProcedure() : SqlTranslator.Translate(CommandText);
            return prepare(text).ExecuteReader(behavior);
        }

        private SqliteCommand prepare(string text)
        {
            SqliteCommand command = connection.Inner.CreateCommand();
            command.CommandText = text;
            foreach (DbParameter parameter in parameters)
            {
                // Output parameters, and parameters whose names don't appear in the text, are not
                // sent here; SqlCommand sends every parameter in its collection.
                if (parameter.Direction != ParameterDirection.Output && Regex.IsMatch(text, Regex.Escape(parameter.ParameterName) + @"\b", RegexOptions.IgnoreCase))
                {
                    command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
                }
            }
            return command;
        }

        private string runProcedure()
        {
            string name = Regex.Replace(CommandText, @"[\[\]]|^\s*dbo\.", "").Trim().ToLowerInvariant();
            SqliteCommand lookup = connection.Inner.CreateCommand();
            lookup.CommandText = "select definition from sys_procedures where name = @name";
            lookup.Parameters.Add(new SqliteParameter("@name", name));
            string definition = lookup.ExecuteScalar() as string;
            if (definition == null)
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            string body = Regex.Match(definition, @"\bAS\s+(?:BEGIN\b)?(.*?)(?:\bEND\s*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            StringBuilder results = new StringBuilder();
            foreach (string statement in body.Split(';'))
            {
                Match assignment = Regex.Match(statement, @"^\s*SET\s+(@\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (assignment.Success)
                {
                    object value = prepare(SqlTranslator.Translate("select " + assignment.Groups[2].Value)).ExecuteScalar();
                    parameters[assignment.Groups[1].Value].Value = value ?? DBNull.Value;
                }
                else if (statement.Trim() != "" && !Regex.IsMatch(statement, @"^\s*SET\s+NOCOUNT\b", RegexOptions.IgnoreCase))
                {
                    results.Append(SqlTranslator.Translate(statement)).Append(';');
                }
            }
            return results.ToString();
        }
    }
}
