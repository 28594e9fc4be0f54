/*
 * Request helpers: SqlFriendly and CleanQueryString both double single quotes, with null giving an
 * empty string, and GetIP finds the client's address.
 */
using System.Web;

namespace bratalix.Gutils
{
    public class Utils
    {
        public string SqlFriendly(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        public string CleanQueryString(string value)
        {
            return SqlFriendly(value);
        }

        public string GetIP()
        {
            HttpRequest request = HttpContext.Current.Request;
            string forwarded = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            return string.IsNullOrEmpty(forwarded) ? request.UserHostAddress : forwarded.Split(',')[0].Trim();
        }
    }
}
