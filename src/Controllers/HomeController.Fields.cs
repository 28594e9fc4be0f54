/*
 * Supplies HomeController with shared helper objects, loggers and configuration values, plus three
 * helpers. The fee helper looks up a currency's row in tb_application_fee_master through the
 * shared DBUtils instance. If the cached converted amount is unset or at least an hour old, it
 * recomputes that amount from a live INR exchange rate and writes it back; otherwise it returns
 * the cached value. The other two helpers format a numeric string to two decimals and count a
 * student's filled status columns.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using bratalix.Models;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Web.Configuration;
using System.Xml.Serialization;
using System.Xml.Xsl;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        private Mailer ma = new Mailer();
        private DBUtils dbu = new DBUtils();
        private Utils u = new Utils();
        private Crypt cr = new Crypt();
        /// <summary>
        /// The logger paths are static fields, so they are set before these instance initializers
        /// run.
        /// </summary>
        private Logger logger = new Logger(log_file_path);
        private Logger loggerpg = new Logger(log_file_path_pg);
        private Logger loggerpgpt = new Logger(log_file_path_pg_pt);
        private Logger loggersummary = new Logger(log_file_path_summary);
        /// <summary>
        /// Every key read here must exist in appSettings, or ToString throws on null.
        /// </summary>
        public string MERCHANT_KEY_PTM = ConfigurationManager.AppSettings["MERCHANT_KEY_PTM"].ToString();

        /// <summary>
        /// A missing key makes ToString throw in the type initializer, so no HomeController can
        /// then be constructed.
        /// </summary>
        private static string log_file_path = ConfigurationManager.AppSettings["leadsquaredlogfilepath"].ToString();
        private static string log_file_path_summary = ConfigurationManager.AppSettings["leadsquaredlogfilepath_summary"].ToString();
        private static string log_file_path_pg = ConfigurationManager.AppSettings["pglogfilepath"].ToString();
        private static string log_file_path_pg_pt = ConfigurationManager.AppSettings["pglogfilepath_pt"].ToString();
        private static string SalesForceTokenurl = ConfigurationManager.AppSettings["SalesForceTokenurl"].ToString();
        private static string SalesForceAddLead = ConfigurationManager.AppSettings["SalesForceAddLead"].ToString();
        private static string SalesForceUpdateLead = ConfigurationManager.AppSettings["SalesForceUpdateLead"].ToString();
        private static string SalesForceLeadStep1 = ConfigurationManager.AppSettings["SalesForceLeadStep1"].ToString();
        private static string SalesForceLeadStep2 = ConfigurationManager.AppSettings["SalesForceLeadStep2"].ToString();
        private static string SalesForceLeadStep3 = ConfigurationManager.AppSettings["SalesForceLeadStep3"].ToString();
        private static string SalesForceLeadStep4 = ConfigurationManager.AppSettings["SalesForceLeadStep4"].ToString();

        public HomeController()
        {
        }

        /// <summary>
        /// Returns 0 when no row matches the currency or the dataset is null.
        /// </summary>
        public decimal checkpaymentamountByCurrency(string currency)
        {
            decimal pamount = 0;
            // Doubling quotes keeps the value inside the SQL string literal, so O'Neil becomes
            // O''Neil.
            string safecurrency = (currency ?? "").Replace("'", "''");
            // DATEDIFF in hours gives NULL when CurrencyUpdateDate is NULL. That NULL reaches this
            // code as an empty string.
            string sqlquery = "select amount,AmountCurrencyWise,DATEDIFF(hh,CurrencyUpdateDate,getdate())Diff_hours from tb_application_fee_master where currency='" + safecurrency + "'";
            DataSet ds = dbu.executeQuery(sqlquery);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // The value -1 marks a conversion that was never stamped, which forces a refresh.
                int diffhours = -1;
                if (!string.IsNullOrEmpty(ds.Tables[0].Rows[0]["Diff_hours"].ToString()))
                {
                    diffhours = Convert.ToInt32(ds.Tables[0].Rows[0]["Diff_hours"].ToString());
                }
                // A refresh happens for a NULL stamp or one hour boundary or more. A result of 0
                // means the same clock hour, so the cached amount is used.
                if (diffhours == -1 || diffhours >= 1)
                {   //convert INR to $
                    // These ServicePointManager settings are process-wide, not limited to this
                    // request.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    HttpWebRequest request1 = (HttpWebRequest)WebRequest.Create("https://openexchangerates.org/api/latest.json?app_id=YOUR_APP_ID");

                    request1.Method = "GET";

                    request1.Accept = "application/json; charset=utf-8";

                    try
                    {
                        using (HttpWebResponse httpResponse1 = (HttpWebResponse)request1.GetResponse())
                        {
                            using (var streamReader = new StreamReader(httpResponse1.GetResponseStream()))
                            {

                                var result = streamReader.ReadToEnd();
                                if (result != null && result != "")
                                {
                                    JavaScriptSerializer json_serializer = new JavaScriptSerializer();
                                    dynamic exchangerates = json_serializer.Deserialize<object>(result);

                                    // Without an INR rate nothing is computed or saved, so pamount
                                    // stays 0.
                                    if (exchangerates["rates"] != null && exchangerates["rates"]["INR"] != null)
                                    {
                                        dynamic inrrate = exchangerates["rates"]["INR"];
                                        // The stored amount is in INR and is divided by the
                                        // INR-per-dollar rate. For example, 500 / 83.25 = 6.006,
                                        // which rounds to 6.01.
                                        decimal convertedamount = Convert.ToInt32(ds.Tables[0].Rows[0]["amount"].ToString()) / Convert.ToDecimal(Convert.ToString(inrrate));
                                        pamount = Math.Round(convertedamount, 2);

                                        string updatequery = "";
                                        updatequery = "update tb_application_fee_master set AmountCurrencyWise=" + pamount + ",CurrencyUpdateDate=getdate() where currency='" + safecurrency + "' ";
                                        dbu.executeQuery(updatequery);
                                    }
                                }
                            }

                        }
                    }
                    catch (Exception)
                    {
                        // Any failure in the request, the parsing or the update falls back to the
                        // previously stored converted amount.
                        pamount = Convert.ToDecimal(ds.Tables[0].Rows[0]["AmountCurrencyWise"].ToString());
                    }

                }
                else
                {
                    pamount = Convert.ToDecimal(ds.Tables[0].Rows[0]["AmountCurrencyWise"].ToString());
                }
            }
            return pamount;
        }
        /// <summary>
        /// Formats a numeric string with two decimals. For example, "12.5" becomes "12.50", and
        /// null or empty gives "0.00".
        /// </summary>
        public string getdecumalvalue(string dValue)
        {
            string returndvalue = "";
            try
            {
                if (!string.IsNullOrEmpty(dValue))
                {
                    returndvalue = Convert.ToDouble(dValue).ToString("#0.00");
                }
                else
                {
                    returndvalue = "0.00";
                }
            }
            catch (Exception)
            {
                // Text that cannot be parsed is returned unchanged rather than formatted.
                returndvalue = dValue;
            }
            return returndvalue;
        }
        /// <summary>
        /// Returns how many rows for the student have at least one non-empty SF_Status1 to
        /// SF_Status4, so 0 means none.
        /// </summary>
        public int getSalesForceException(string student_id)
        {
            int sfstatus = 0;
            string strsqlquery = "select count(*) EXPStatus from student_online where studid='" + (student_id ?? "").Replace("'", "''") + "'  and (isnull(SF_Status1,'')<>'' or isnull(SF_Status2,'')<>'' or isnull(SF_Status3,'')<>'' or isnull(SF_Status4,'')<>'') ";
            DataSet ds = dbu.executeQuery(strsqlquery);
            try
            {
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    sfstatus = Convert.ToInt32(ds.Tables[0].Rows[0]["EXPStatus"]);
                }
                else
                {
                    // A null dataset or an empty result gives 1, the same as a failure.
                    sfstatus = 1;
                }
            }
            catch (Exception)
            {
                sfstatus = 1;
            }
            return sfstatus;
        }
    }
}
