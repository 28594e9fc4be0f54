// Part of the SQL Server stand-in: the T-SQL functions the site calls, registered with SQLite.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class SqlFunctions
    {
        private static bool registered;

        public static void Register()
        {
            if (!registered)
            {
                SqliteFunction.RegisterFunction(typeof(GetDate));
                SqliteFunction.RegisterFunction(typeof(DateDiff));
                SqliteFunction.RegisterFunction(typeof(Convert));
                registered = true;
            }
        }

        internal static DateTime? ToDate(object value)
        {
            DateTime date;
            if (value is DateTime)
            {
                return (DateTime)value;
            }
            if (value != null && value != DBNull.Value && DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }

        [SqliteFunction(Name = "getdate", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetDate : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Gives text here, where SQL Server's GETDATE gives a datetime.
                return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        [SqliteFunction(Name = "datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? start = ToDate(args[1]);
                DateTime? end = ToDate(args[2]);
                if (start == null || end == null)
                {
                    return DBNull.Value;
                }
                if (args[0].ToString().ToLowerInvariant() != "hh")
                {
                    // Only hh works here; SQL Server's DATEDIFF also takes dateparts such as day
                    // or minute.
                    throw new NotSupportedException("DATEDIFF takes hh here");
                }
                return (long)(end.Value.Date.AddHours(end.Value.Hour) - start.Value.Date.AddHours(start.Value.Hour)).TotalHours;
            }
        }

        [SqliteFunction(Name = "convert", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class Convert : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? date = ToDate(args[1]);
                if (date != null && args[2].ToString() == "103")
                {
                    return date.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                }
                // Styles other than 103 are ignored here, while SQL Server formats dates according
                // to the style.
                return args[1] == null || args[1] == DBNull.Value ? (object)DBNull.Value : args[1].ToString();
            }
        }
    }
}
