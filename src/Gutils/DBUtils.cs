/*
 * Runs SQL text or stored procedures through the ADO.NET provider that the DefaultConnection
 * string names, and returns the results as a DataSet. Each call builds its own connection, the
 * data adapter fills from it, and it is disposed afterwards. Errors are logged to the
 * dblogfilepath file and reach the caller only as null.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace bratalix.Gutils
{
    public class DBUtils
    {
        private static ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["DefaultConnection"];
        private static Logger logger = new Logger(ConfigurationManager.AppSettings["dblogfilepath"]);

        private DbCommand createCommand(string text)
        {
            // The connection is left closed here because DbDataAdapter.Fill opens and closes it
            // itself.
            DbConnection con = DbProviderFactories.GetFactory(setting.ProviderName).CreateConnection();
            con.ConnectionString = setting.ConnectionString;
            DbCommand cmd = con.CreateCommand();
            cmd.CommandText = text;
            return cmd;
        }

        private DataSet fill(DbCommand cmd)
        {
            DataSet ds = new DataSet();
            using (cmd.Connection)
            {
                DbDataAdapter da = DbProviderFactories.GetFactory(setting.ProviderName).CreateDataAdapter();
                da.SelectCommand = cmd;
                da.Fill(ds);
            }
            return ds;
        }

        public DataSet executeQuery(string sql)
        {
            try
            {
                return fill(createCommand(sql));
            }
            catch (Exception ex)
            {
                logger.write("executeQuery failed: " + ex.ToString());
                return null;
            }
        }

        public DataSet executeSP(bool isProcedure, string name, SqlParameter[] param)
        {
            try
            {
                DbCommand cmd = createCommand(name);
                cmd.CommandType = isProcedure ? CommandType.StoredProcedure : CommandType.Text;
                // Each SqlParameter is copied into a provider parameter, and a null Value becomes
                // DBNull. A null param array throws here and ends in the catch, which returns
                // null.
                foreach (SqlParameter p in param)
                {
                    DbParameter dp = cmd.CreateParameter();
                    dp.ParameterName = p.ParameterName;
                    dp.DbType = p.DbType;
                    dp.Direction = p.Direction;
                    dp.Value = p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(dp);
                }
                DataSet ds = fill(cmd);
                // Output and return values are copied back by index, so this relies on the
                // provider parameters having been added in the same order as param.
                for (int i = 0; i < param.Length; i++)
                {
                    if (param[i].Direction != ParameterDirection.Input)
                    {
                        param[i].Value = cmd.Parameters[i].Value;
                    }
                }
                return ds;
            }
            catch (Exception ex)
            {
                logger.write("executeSP " + name + " failed: " + ex.ToString());
                return null;
            }
        }
    }
}
