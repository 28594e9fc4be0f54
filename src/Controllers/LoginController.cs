/*
 * Handles student sign-in and password recovery. The login POST encrypts the password, calls a
 * stored procedure that reports success through an output parameter, stores the returned row in
 * session, then reads the student's application stage to choose where to redirect. The
 * forgot-password POST finds an account by email or mobile, decrypts its stored password and sends
 * it by mail and SMS through mail_common and sms_common, reporting success if either channel
 * succeeds. The helper objects are fields created with each controller instance and shared by all
 * its actions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Data;
using System.Net.Mail;
using System.Timers;
using System.Data.SqlClient;

using paytm;




namespace bratalix.Controllers
{
    public class LoginController : Controller
    {
        DBUtils objDBU = new DBUtils();
        Utils objUtil = new Utils();
        Crypt cr = new Crypt();
        Mailer ma = new Mailer();
        public ActionResult Index()
        {
            return View();
        }

        [HttpPost]
        public ActionResult Index(string email, string password)
        {
            string complatestatus = "";
            string cid = "";

            try
            {
                email = objUtil.SqlFriendly(email);

                // The password goes through SqlFriendly first and is then encrypted, so the
                // procedure receives the encrypted form rather than the typed text.
                password = cr.Encrypt(objUtil.SqlFriendly(password));


                SqlParameter[] param = new SqlParameter[3];

                param[0] = new SqlParameter("@email", SqlDbType.VarChar);

                param[0].Value = email;

                param[1] = new SqlParameter("@password", SqlDbType.VarChar);

                param[1].Value = password;


                // @result is an output parameter; it is read back after the call, and only the
                // value "1" counts as a match.
                param[2] = new SqlParameter("@result", SqlDbType.Int);
                param[2].Direction = ParameterDirection.Output;

                param[2].Value = 0;

                DataSet ds = objDBU.executeSP(true, "sp_login_check_app", param);



                // Login succeeds only when @result is 1 and at least one row came back; anything
                // else falls through to "Invalid Credentials". The first row supplies the name,
                // student id, fill status and application number.
                if (param[2].Value.ToString() == "1" && ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {

                    Session["firstname"] = ds.Tables[0].Rows[0]["fname"].ToString();
                    Session["student_id"] = ds.Tables[0].Rows[0]["studid"].ToString();
                    Session["complate_status"] = ds.Tables[0].Rows[0]["fillstatus"].ToString();
                    Session["isauth"] = true;
                    Session["appno"] = ds.Tables[0].Rows[0]["appno"].ToString();

                    // The student id is embedded in the literal after single quotes are doubled.
                    string st = "select complete_stage from tb_student_application_support where student_id='" + ds.Tables[0].Rows[0]["studid"].ToString().Replace("'", "''") + "'";

                    // cid is the student id encrypted for a query string, and both redirect
                    // targets receive it.
                    cid = cr.EncryptForQueryString(ds.Tables[0].Rows[0]["studid"].ToString());

                    DataSet dsst = objDBU.executeQuery(st);
                    // This assumes the support table holds a row for the student; if it does not,
                    // Rows[0] throws and the catch block handles it.
                    Session["stage"] = dsst.Tables[0].Rows[0]["complete_stage"].ToString();
                    complatestatus = dsst.Tables[0].Rows[0]["complete_stage"].ToString();


                    // Stage "4" goes to the portal landing page; any other stage, including an
                    // empty one, goes to Home/Apply.
                    if (complatestatus == "4")
                    {
                       return Redirect("/portal/landing.aspx?stuId=" + cid);

                    }
                    else
                    {
                        return RedirectToAction("Apply", "Home", new { student_id = cid });

                    }

                }
                ViewBag.msglogin = "Invalid Credentials";
                return View();


            }
            catch (Exception ex)
            {
                // Clearing the session drops values set before the failure, such as isauth when
                // the stage lookup threw.
                Session.Clear();
                // The exception text passes through SqlFriendly before it is embedded; student_id
                // is logged as 0.
                objDBU.executeQuery("insert into tb_1002_error_log(error_msg,error_action,error_type,created_on,student_id)values('" + objUtil.SqlFriendly(ex.ToString()) + "','login','login',getdate(),0)");
                ViewBag.msglogin = "Something went wrong, please try again.";
            }

            return View();
        }


        public ActionResult forgotpassword()
        {
            return View();
        }



        [HttpPost]
        public ActionResult forgotpassword(string emailormobile)
        {
            if (string.IsNullOrEmpty(emailormobile))
            {
                ViewBag.msgforgot = "failure";
                return View();
            }

            // Single quotes are doubled, and the same value is matched against both the email and
            // mobile columns.
            string safeValue = emailormobile.Replace("'", "''");
            // Only accounts with a non-empty stored password qualify, and if several rows match,
            // top 1 without ORDER BY returns one unspecified row.
            string sqlString = "select top 1 password,email,fname,mobile from student_online where ([email]='" + safeValue + "' or [mobile]='" + safeValue + "') and password!='' and password is not null";
            DataSet dsPassword = objDBU.executeQuery(sqlString);
            // When the DataSet is not null, it is assumed to hold at least one table.
            if (dsPassword != null && dsPassword.Tables[0].Rows.Count > 0)
            {
                string password = cr.Decrypt(dsPassword.Tables[0].Rows[0]["password"].ToString());
                string fname = dsPassword.Tables[0].Rows[0]["fname"].ToString();
                string msg = "Dear " + fname + ", <br/> your  password is " + password;
                string SMSMessage = msg;
                string SMSMobile = dsPassword.Tables[0].Rows[0]["mobile"].ToString();
                string email = dsPassword.Tables[0].Rows[0]["email"].ToString();
                string mailstatus = "";
                string smsstatus = "";
                try
                {
                    if (dsPassword.Tables[0].Rows[0]["email"].ToString() != "")
                    {
                        string data = "";
                        data = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                        data = data + "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://admissions.example/img/application/oblenix%20logo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                        data = data + "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + msg + "<br/></td></tr><br/><br/><br/><br/>";

                        data = data + "</table>";



                        string fromname = "enrollments@admissions.example";
                        string subject = "OBLENIX | Forgot password";
                        mailstatus = mail_common("OBLENIX | Forgot Password", fromname, data, email, subject, "");
                    }


                }
                catch (Exception ex)
                {
                    Response.Write(ex.ToString());
                }

                // The SMS is attempted even if mailing threw, and its exceptions are ignored.
                try
                {
                    if (SMSMobile != "")
                    { 
                        smsstatus = sms_common(SMSMessage, SMSMobile);
                    }
                }
                catch (Exception ex)
                {

                }
                // One channel is enough: "Mail Sent" from mail plus "false" from SMS still gives
                // "success".
                ViewBag.msgforgot = (mailstatus == "Mail Sent" || smsstatus == "true") ? "success" : "failure";
                return View();
            }
            else
            {
                ViewBag.msgforgot = "failure";
                return View();
            }
        }
        /// <summary>
        /// The first argument is the display name and the second the sender address. The method
        /// returns the send result or the exception text, which the caller compares with "Mail
        /// Sent".
        /// </summary>
        public string mail_common(string fromname, string fromaddress, string body, string email, string subject,string cc)
        {
            string resp = "";


            try
            {
                ma.is_html = true;
                ma.fromname = fromname;
                ma.fromaddress = fromaddress;
                ma.body = body;
                ma.toaddress = email;
                ma.subject = subject;
                // Because the Mailer is a field, a cc set by an earlier call on the same
                // controller instance stays set when cc is empty here.
                if (cc != "")
                {
                    ma.cc = cc;
                }
                // Every message is also blind-copied to this fixed list.
                ma.bcc = "staff1@vendor.example,staff2@vendor.example";
                resp = ma.send();

            }
            catch (Exception ex)
            {
                resp = ex.ToString();

            }
            return resp;
            
            //used to share common mail request
        }

        /// <summary>
        /// Sends the SMS as a GET request with the mobile and text URL-encoded. The method returns
        /// "true" unless the response contains "&lt;ERROR&gt;", and it returns "" if building the
        /// request fails, which callers treat as failure.
        /// </summary>
        public string sms_common(string msg, string mobile)
        {
            string result_status = "";
            string result = "";
            try
            {
                string url = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&username=YOUR_USERNAME&password=YOUR_PASSWORD&To=" + HttpUtility.UrlEncode(mobile) + "&Text=" + HttpUtility.UrlEncode(msg) + "&time=&senderid=UPESIN";


                //note: mobile should be defined by country code ex: "91"+mobile;

                // OBTAIN A RESPONSE FROM BULK API 
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";



                    HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }


                }
                catch (Exception e)
                {
                    // The "<ERROR>" prefix marks a failed request for the check below. A response
                    // body that itself contains "<ERROR>" is also treated as a failure.
                    result = "<ERROR>" + e.ToString();
                }

                //VALIDATION TO CHECK THE SMS SENT SUCCESSFULLA OR FAILED 
                if (result.Contains("<ERROR>"))
                {
                    result_status = "false";

                }
                else
                {
                    result_status = "true";
                }
            }
            catch (Exception ex)
            {

            }
            return result_status;
            //used to share common sms request
        }

        public ActionResult Dashboard()
        {
            return View();
        }
        
    }
}
