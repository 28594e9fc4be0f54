/*
 * Holds the student-facing actions of the home controller for the application flow: email
 * verification, loading an applicant into the session, plus lookup helpers for lead ID,
 * application number, first name and fee. Each lookup builds a SQL string with student or currency
 * values passed through EscapeSqlValue, runs it with dbu.executeQuery and reads only the first row
 * of the first table. Apply depends on the login step having already put the same student_id in
 * the session, and it stores the applicant's record there for later pages.
 */
using bratalix.Gutils;
using System.IO;
using System.Web.SessionState;
using paytm;
using System.Net;
using System;
using System.Web;
using System.Web.Mvc;
using System.Data;
using System.Web.Script.Serialization;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien; null turns into an empty string, so the query then matches an empty
        /// value.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Asks the remote lead-management API for the lead that has this email and returns its
        /// ProspectID. The method falls back to "NA" when nothing usable comes back.
        /// </summary>
        public string getLeadIdbyEmail(string emailid)
        {
            string leadid = "NA";
            string serverPostPreprocessingURL = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/Leads.GetByEmailaddress?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&emailaddress=" + HttpUtility.UrlEncode(emailid);

            // These ServicePointManager settings are process-wide, so they also affect every later
            // outgoing request in the application, not just this one.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            // Any exception here, including network errors or a response without a ProspectID key,
            // is only logged with the email and stack trace, and the method still returns "NA".
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverPostPreprocessingURL);
                request.Method = "GET";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (var stream = new StreamReader(response.GetResponseStream()))
                {
                    string res = stream.ReadToEnd();
                    JavaScriptSerializer js = new JavaScriptSerializer();

                    dynamic ja = "";
                    // An empty body leaves leadid as "NA" without attempting to deserialize.
                    if (res != null && res != "")
                    {
                        ja = js.Deserialize<dynamic>(res);

                        // The ID is taken only when the key has a non-empty value; an empty
                        // ProspectID also keeps "NA".
                        if (ja["ProspectID"] != null && ja["ProspectID"] != "")
                        {
                            leadid = Convert.ToString(ja["ProspectID"]);

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                logger.write("get lead id by email catch for " + emailid + " : " + ex.StackTrace.ToString());
            }

            return leadid;
        }

        /// <summary>
        /// Returns the applicant's application number, or 0 when the query yields no DataSet or no
        /// row; with duplicate studid rows only the first is read.
        /// </summary>
        public int getappnoqrystring(string student_id)
        {
            int appno = 0;
            string qry = "select appno from student_online where studid='"+EscapeSqlValue(student_id)+"' ";
            DataSet ds = dbu.executeQuery(qry);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                appno = Convert.ToInt32(ds.Tables[0].Rows[0]["appno"]);

            }
            else
            {
                appno = 0;
            }
            return appno;
        }

        /// <summary>
        /// Same lookup pattern as getappnoqrystring but for the first name, giving an empty string
        /// when the student is not found.
        /// </summary>
        public string getstudentnameqrystring(string student_id)
        {
            string name = "";
            string qry = "select fname from student_online where studid='"+ EscapeSqlValue(student_id) + "' ";
            DataSet ds = dbu.executeQuery(qry);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                name = ds.Tables[0].Rows[0]["fname"].ToString();
            }
            else
            {
                name = "";
            }
            return name;
        }

        /// <summary>
        /// Looks up the application fee for a currency code; 0 means no fee row exists for that
        /// currency, so callers cannot tell a missing currency from a zero fee.
        /// </summary>
        public int checkpaymentamount(string currency)
        {
            int amount = 0;
            string qry1 = "select amount from tb_application_fee_master where currency='" + EscapeSqlValue(currency)+"'";

            DataSet ds1 = dbu.executeQuery(qry1);

            if (ds1 != null && ds1.Tables[0].Rows.Count > 0)
            {
                // The value goes through its string form before the integer conversion, so the
                // stored amount must read as a whole number.
                amount = Convert.ToInt32(ds1.Tables[0].Rows[0]["amount"].ToString());


            }
            return amount;
        }

        /// <summary>
        /// Marks a student's email as verified from the encrypted id in the link. A missing
        /// parameter and an unknown student redirect to login with different vL codes, so the two
        /// cases can be told apart there.
        /// </summary>
        public ActionResult VerifyEmail(string vL)
        {
            if (string.IsNullOrEmpty(vL))
            {
                return RedirectToAction("Index", "Login", new { vL = "vLs3Wm" });
            }
            string student_id = cr.DecryptForQueryString(vL);
            DataSet ds = new DataSet();
            string qry = "select * from student_online where studid = '" + EscapeSqlValue(student_id) + "'";
            ds = dbu.executeQuery(qry);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // The update runs only after the select has confirmed the row exists; repeat
                // visits just set the flag to 1 again.
                string qry1 = "update student_online set emailverify = 1  where studid = '" + EscapeSqlValue(student_id) + "'";
                dbu.executeQuery(qry1);
            }
            else
            {
                return RedirectToAction("Index", "Login", new { vL = "vLs3Wm0" });
            }
            return View();
        }

        /// <summary>
        /// With no student_id it only makes sure Session["typeofnation"] holds a value, "init" on
        /// first visit, and shows the form. With an id it reloads that applicant's saved record
        /// into the session so the form can continue from the stored stage.
        /// </summary>
        public ActionResult Apply(string student_id)
        {

                if (String.IsNullOrEmpty(student_id ))
            {
                
                // An existing nationality in the session is kept; only an absent one is set to
                // "init".
                if (Session["typeofnation"] == null)
                {
                    Session["typeofnation"] = null;
                    Session["typeofnation"] = "init";
                }
                    

              
            }
            else
            {
                string student_identity = cr.DecryptForQueryString(student_id);
                   
                // The database load happens only when the request carries query-string values;
                // otherwise a decrypted id is ignored and the empty form is shown.
                if (Request.QueryString.Count > 0)
                {
                    DataSet ds = new DataSet();
                    string query = "";
                    // Inner join with the support table means a student without a support row
                    // returns nothing and falls through to the plain view; state and city are left
                    // joins, so missing lookups give empty names. Style 103 formats dob as
                    // dd/mm/yyyy.
                    query = "select sm.STATENAME,cm.cityname,CONVERT(VARCHAR(10), s.dob, 103) as dob,\r\n" +
                        "                                s.Cstate as sfb_state,s.Ccity as sfb_city,s.address_current2 as nricity,s.ccountry as country,\r\n" +
                        "                                s.appno,s.fname,s.lname,s.mname,sp.complete_stage,s.email,s.mobile,s.courseid,s.Nationality,\r\n" +
                        "                                s.studid,s.examcat,s.appcat,s.feepayment,s.amount,s.paymentdate,s.crmleadguid,s.gender,nrischoolcity ,schoolname,schoolcountry,otherschoolcountry,s.Applying_year\r\n" +
                        "                                from tb_student_application_support sp join student_online s on sp.student_id=s.studid left join STBL_STATE sm on  sm.stid=s.Cstate left join STBL_CITY cm  on cm.city_id=s.Ccity where s.studid='" + EscapeSqlValue(cr.DecryptForQueryString(student_id)) + "'";


                    ds = dbu.executeQuery(query);

                    if (ds != null && ds.Tables[0].Rows.Count > 0)
                    {
                        // The decrypted id must match the id the session already holds; otherwise
                        // the user is sent to login before any session value is overwritten.
                        if (student_identity != Convert.ToString(Session["student_id"]))
                        {

                            return RedirectToAction("Index", "Login", new { vL = "s3Wm" });
                        }
                        
                        // From here the session is refreshed from the database row, and the same
                        // values are copied under several keys, e.g. fname into firstname, fname
                        // and sfb_firstname, for pages that read different names.
                        Session["stage"] = Convert.ToInt32(ds.Tables[0].Rows[0]["complete_stage"]);

                        Session["email"] = ds.Tables[0].Rows[0]["email"].ToString();
                        Session["phone"] = ds.Tables[0].Rows[0]["mobile"].ToString();

                        Session["courseid"] = ds.Tables[0].Rows[0]["courseid"].ToString();
                        Session["sfb_coursename"] = getcoursename(ds.Tables[0].Rows[0]["courseid"].ToString());
                        Session["sfb_dob"] = ds.Tables[0].Rows[0]["dob"].ToString();
                        
                        Session["firstname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                        Session["fname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                       
                        Session["sfb_firstname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                        Session["sfb_middlename"] = ds.Tables[0].Rows[0]["mname"].ToString();
                        Session["sfb_lastname"] = ds.Tables[0].Rows[0]["lname"].ToString();
                        Session["sfb_state"] = ds.Tables[0].Rows[0]["sfb_state"].ToString();

                        Session["sfb_city"] = ds.Tables[0].Rows[0]["sfb_city"].ToString();
                        Session["sfb_country"] = ds.Tables[0].Rows[0]["country"].ToString();
                        Session["sfb_nricity"] = ds.Tables[0].Rows[0]["nricity"].ToString();
                        Session["sfb_nrischoolcity"] = ds.Tables[0].Rows[0]["nrischoolcity"].ToString();
                        Session["sfb_schoolcountry"] = ds.Tables[0].Rows[0]["schoolcountry"].ToString();
                        Session["sfb_otherschoolcountry"] = ds.Tables[0].Rows[0]["otherschoolcountry"].ToString();
                        Session["sfb_schoolname"] = ds.Tables[0].Rows[0]["schoolname"].ToString();


                        Session["student_id"] = ds.Tables[0].Rows[0]["studid"].ToString();
                        Session["appno"] = ds.Tables[0].Rows[0]["appno"].ToString();
                        ViewBag.state = ds.Tables[0].Rows[0]["STATENAME"].ToString();
                        ViewBag.city = ds.Tables[0].Rows[0]["cityname"].ToString();

                        ViewBag.student_id = ds.Tables[0].Rows[0]["studid"].ToString();
                        Session["statelabel"] = ds.Tables[0].Rows[0]["STATENAME"].ToString();
                        Session["citylabel"] = ds.Tables[0].Rows[0]["cityname"].ToString();

                        Session["examcat"] = ds.Tables[0].Rows[0]["examcat"].ToString();
                        Session["typeofnation"] = ds.Tables[0].Rows[0]["Nationality"].ToString();

                        Session["feepayment"] = ds.Tables[0].Rows[0]["feepayment"].ToString();
                        Session["amount"] = ds.Tables[0].Rows[0]["amount"].ToString();
                        Session["paymentdate"] = ds.Tables[0].Rows[0]["paymentdate"].ToString();
                        Session["ProspectID"] = ds.Tables[0].Rows[0]["crmleadguid"].ToString();
                        Session["typeofgender"] = ds.Tables[0].Rows[0]["gender"].ToString();
                        Session["Apply_year"] = ds.Tables[0].Rows[0]["Applying_year"].ToString();
                        Session["sfb_gender"] = ds.Tables[0].Rows[0]["gender"].ToString();


                        // An empty application category is stored as "NA" rather than an empty
                        // string.
                        if (ds.Tables[0].Rows[0]["appcat"].ToString() != "")
                        {

                            Session["appcat"] = ds.Tables[0].Rows[0]["appcat"].ToString();
                        }
                        else
                        {
                            Session["appcat"] = "NA";
                        }



                        // Stage 4 sends the applicant to the Thankyou page instead of the form;
                        // the id is re-encrypted from Session["student_id"], which must parse as
                        // an integer.
                        if (Convert.ToInt32(ds.Tables[0].Rows[0]["complete_stage"]) == 4)
                        {
                            


                            return RedirectToAction("Thankyou", new
                            {
                                student_identity = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString())
                            });

                        }


                    }


                }
                
               

            }
          
            // Reached by the no-id path, by requests without query-string values, by an id with no
            // matching row, and by incomplete applications after their session values are set.
            return View();

        }

    }

}
