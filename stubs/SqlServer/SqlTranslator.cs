// Part of the SQL Server stand-in: rewrites the T-SQL forms the site sends into SQLite's dialect.
// getdate(), DATEDIFF() and convert() run as functions of their own (SqlFunctions).
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class SqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static string Translate(string sql)
        {
            string result = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
            result = Regex.Replace(result, @"\(\s*max\s*\)", "", Options);
            result = Regex.Replace(result, @"\bisnull\s*\(", "ifnull(", Options);
            result = Regex.Replace(result, @"@@IDENTITY", "last_insert_rowid()", Options);
            result = Regex.Replace(result, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',", Options);
            result = Regex.Replace(result, @"\bconvert\s*\(\s*n?varchar\s*(\(\s*\d+\s*\))?\s*,", "convert('varchar',", Options);
            Match top = Regex.Match(result, @"\bselect\s+top\s+(\d+)\s", Options);
            if (top.Success)
            {
                result = result.Remove(top.Index, top.Length).Insert(top.Index, "select ").TrimEnd(' ', '\t', '\r', '\n', ';') + " LIMIT " + top.Groups[1].Value;
            }
            return result;
        }
    }
}
