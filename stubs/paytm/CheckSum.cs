// Stand-in for Paytm's checksum library (paytm.dll), which no package registry serves:
// a keyed hash (HMAC-SHA256) of the parameters sorted by name, so the site can sign its Paytm forms
// and check the checksum that comes back with Paytm's answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace paytm
{
    public static class CheckSum
    {
        public static string generateCheckSum(string key, Dictionary<string, string> parameters)
        {
            string text = string.Join("|", parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value));
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        public static bool verifyCheckSum(string key, Dictionary<string, string> parameters, string checksum)
        {
            return generateCheckSum(key, parameters) == checksum;
        }
    }
}
