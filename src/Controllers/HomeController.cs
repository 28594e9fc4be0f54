/*
 * Serves a few MVC actions plus helpers used elsewhere in the controller. The index redirects to
 * login. A POST upload action saves image files under a timestamped name and returns a server
 * path. The remaining methods build SQL strings, send SMS and mail, generate application numbers,
 * render a welcome-mail body and query a remote lead service. Most helpers catch their own
 * exceptions and pass them to errorlog, which writes a row and swallows any failure of its own.
 * generateappno reads and then rewrites a per-course counter inside a lock, and on failure mails
 * the exception text through mail_common.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using bratalix.Models;
using bratalix.Gutils;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Renders nothing itself: every request to the root action goes to the Login controller's
        /// Index with id set to user.
        /// </summary>
        public ActionResult Index()
        {
            return RedirectToAction("Index", "Login", new { id = "user" });
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }

        /// <summary>
        /// GET overload of the upload action. The POST overload below takes no parameters, so the
        /// two signatures differ and MVC chooses between them by HTTP verb.
        /// </summary>
        public ActionResult getfilepath(string da)
        {

            return View();
        }
        public ActionResult PaytmTest()
        {
            return View();
        }
        /// <summary>
        /// Walks every posted file and saves each non-empty .png, .jpg or .jpeg one into
        /// profileimages. It returns the mapped path built for the last non-empty file, or an empty
        /// string when no file had content.
        /// </summary>
        [HttpPost]
        public ActionResult getfilepath()
        {
            string filename = "";
            string filename1 = "";

            string path = "";
            string basepath = "";
            HttpFileCollectionBase files = Request.Files;
            for (int i = 0; i < files.Count; i++)
            {
                HttpPostedFileBase file = files[i];
                if (file != null && file.ContentLength > 0)
                {
                    // extract only the filename
                    filename1 = Path.GetFileName(file.FileName);
                    filename1 = filename1.Replace("'", "`");
                    filename1 = filename1.Replace(" ", string.Empty);
                    path = Server.MapPath("~/profileimages/");
                    var fileext = Path.GetExtension(file.FileName).ToLower();
                    // The stored name keeps only the lowercased extension of the client name. For
                    // example, a client file My Pic.JPG with a tick count of 5000 becomes
                    // test5000.jpg.
                    filename = "test" + DateTime.Now.Ticks + fileext;

                    // basepath is set before the folder and extension checks. The returned path is
                    // therefore computed even when the file is not written.
                    basepath = Path.Combine(Server.MapPath("~/profileimages/" + filename));
                    // When profileimages does not exist, nothing is written and the loop moves on
                    // to the next file.
                    if (file.ContentLength > 0 && Directory.Exists(path))
                    {
                        // The extension test is exact after lowercasing, so .JPEG passes but .gif
                        // or .bmp do not.
                        if (fileext == ".png" || fileext == ".jpg" || fileext == ".jpeg")
                        {
                            file.SaveAs(basepath);
                        }
                        else
                        {
                            // One rejected extension ends the whole action. TempData flags it for
                            // the next request and the view is returned, so later files are never
                            // examined while earlier saved files stay on disk.
                            TempData["uploadphoto"] = true;

                            return View();
                        }
                    }
                }
            }

            return Content(basepath);

        }
        #region sms email result logs
        /// <summary>
        /// Records one SMS or mail outcome. The integer flags are quoted like the text columns, and
        /// each string argument goes through SqlText so embedded single quotes are doubled.
        /// </summary>
        public void insert_sms_mail_result(int is_sms, int is_mail, string send_status, string student_id, string student_mobile, string send_type)
        {

            string error_detail = "";
            try
            {
                error_detail = "insert into tb_1003_sms_email_logs(is_sms,is_email,send_status,student_id,student_mobile,send_type)values('" + is_sms + "','" + is_mail + "','" + SqlText(send_status) + "','" + SqlText(student_id) + "','" + SqlText(student_mobile) + "','" + SqlText(send_type) + "');";
                DataSet dsString = dbu.executeQuery(error_detail);
            }
            catch (Exception ex)
            {
                // Convert.ToInt32 on a missing session value gives 0, so errors outside a student
                // session are logged against student 0.
                errorlog(ex.ToString(), "insert_sms_mail_result", "sms_mail_reslt", Convert.ToInt32(Session["student_id"]));
            }

        }
        #endregion
        #region  error logger
        /// <summary>
        /// Inserts one error row stamped with the database's getdate(). error_msg goes through
        /// u.SqlFriendly while the action and type strings go through SqlText. Any exception from
        /// the insert is discarded and the method returns true in every case, so callers cannot
        /// learn whether the row was written.
        /// </summary>
        public bool errorlog(string error_msg, string error_action, string error_type, int student_id)
        {
            try
            {
                string qry = "insert into tb_1002_error_log(error_msg,error_action,error_type,created_on,student_id)values('" + u.SqlFriendly(error_msg) + "','" + SqlText(error_action) + "','" + SqlText(error_type) + "',getdate(),'" + student_id + "')";
                DataSet dsString = dbu.executeQuery(qry);
            }
            catch (Exception ex)
            {


            }

            return true;
        }

        /// <summary>
        /// A null input becomes an empty string. Otherwise each single quote is doubled, so it's
        /// becomes it''s and stays inside the surrounding quoted literal.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("'", "''");
        }
        #endregion
        #region Random Password Generator
        /// <summary>
        /// Each character comes from four random bytes read as an unsigned 32-bit number, taken
        /// modulo the 60-character alphabet. For example, bytes reading as 125 give 125 % 60 = 5,
        /// which picks f. The alphabet leaves out lowercase l and uppercase I. A length of 0
        /// returns an empty string, and a negative length throws when the array is allocated.
        /// </summary>
        public string CreateRandomPassword(int passwordLength)
        {
            string _allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789";
            char[] chars = new char[passwordLength];
            using (RNGCryptoServiceProvider rd = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < passwordLength; i++)
                {
                    rd.GetBytes(buffer);
                    chars[i] = _allowedChars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)_allowedChars.Length)];
                }
            }

            return new string(chars);
        }
        #endregion
        #region uniqueappno
        /// <summary>
        /// Returns the next application number for a course and stores it in Session["appno"]. It
        /// returns 0 when the course has no series row, or when the read or conversion fails.
        /// </summary>
        public int generateappno(string student_id, string courseid, string Applying_year)
        {
            int appnumber = 0;
            try
            {
                string appid = "";
                string str = "select appnumber from STBL_APPLICATIONFORMSERIES where courseid='" + SqlText(courseid) + "'";
                // The lock on the controller type makes requests in this process take turns
                // between reading and rewriting the counter. Without it, two requests could read
                // the same value and hand out the same number.
                lock (typeof(HomeController))
                {
                    DataSet dsString = dbu.executeQuery(str);

                    if (dsString != null && dsString.Tables[0].Rows.Count > 0)
                    {
                        appid = dsString.Tables[0].Rows[0]["appnumber"].ToString();
                        // The test is on the text form. A stored 0 or empty value restarts the
                        // series at 500000001, otherwise the stored value plus one is used:
                        // 500000041 becomes 500000042. Non-numeric text throws in Convert.ToInt32
                        // and goes to the catch.
                        if (appid != "0" && appid != "")
                        {
                            appnumber = Convert.ToInt32(appid) + 1;
                        }
                        else
                        {
                            appnumber = 500000001;
                        }

                        // The new value is written back before being stored in session. If this
                        // update throws, appnumber already holds the new number and is still
                        // returned after the catch.
                        string query = "update STBL_APPLICATIONFORMSERIES set appnumber='" + appnumber + "' where courseid='" + SqlText(courseid) + "'";
                        DataSet dsString1 = dbu.executeQuery(query);
                        if (dsString1 != null)
                        {
                        }

                        Session["appno"] = appnumber;
                    }
                }
            }
            catch (Exception es)
            {
                errorlog(es.ToString(), "appnogen", "form", Convert.ToInt32(Session["student_id"]));
                string fromname = "OBLENIX";
                string fromaddress = "enrollments@university.example";
                string subject = "error generateappno";
                string cc = "dev.one@vendor.example";
                string bcc = "dev.two@vendor.example";
                // The variable named bcc is passed in mail_common's email position, so that
                // address becomes the To recipient, and cc goes in the cc position.
                mail_common(fromname, fromaddress, es.ToString(), bcc, subject, cc);
            }
            return appnumber;
        }
        /// <summary>
        /// Sends one message as a GET request with the mobile number and text URL-encoded into the
        /// query string. It returns the strings "true" or "false" rather than a bool; if the outer
        /// catch runs, it returns an empty string.
        /// </summary>
        public string sms_common(string msg, string mobile)
        {
            string resString = "";
            string resstring1 = "";

            try
            {
                string url = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&username=YOUR_USERNAME&password=YOUR_PASSWORD&To=" + HttpUtility.UrlEncode(mobile) + "&Text=" + HttpUtility.UrlEncode(msg) + "&time=&senderid=UPESIN";



                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // GetResponse throws for network failures and non-success HTTP statuses. The
                    // inner catch turns those into text starting with <ERROR>, so a single
                    // Contains test covers both thrown errors and replies that themselves contain
                    // that marker.
                    HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                    using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                    {
                        resString = sr.ReadToEnd();
                        sr.Close();
                    }
                }
                catch (Exception ex)
                {
                    resString = "<ERROR>" + ex.ToString();
                }
                if (resString.Contains("<ERROR>"))
                {
                    resstring1 = "false";
                    errorlog(resString, "sms", "form", Convert.ToInt32(Session["student_id"]));
                    return resstring1;
                }
                else
                {
                    // "true" only means the request completed and the reply had no <ERROR> marker.
                    // The reply body is not otherwise inspected.
                    resstring1 = "true";
                    return resstring1;
                }

            }
            catch (Exception)
            {
                errorlog(resString, "sms", "form", Convert.ToInt32(Session["student_id"]));
            }
            return resstring1;

        }
        #endregion
        #region commonmail
        /// <summary>
        /// Copies the arguments onto the fields of ma, in the order from, body, To (the email
        /// argument) and subject, then returns the text from ma.send(). If anything throws, it
        /// returns the exception text instead, so callers get a string either way.
        /// </summary>
        public string mail_common(string fromname, string fromaddress, string body, string email, string subject, string cc)
        {
            var mailstatus = "";
            try
            {
                ma.is_html = true;// It is true the system will understand to send the mail in HTML format
                ma.fromname = fromname;// your name will come on recever's mail 
                ma.fromaddress = fromaddress;
                ma.body = body;
                ma.toaddress = email;
                ma.subject = subject;
                // ma.cc is assigned only for a non-empty cc, so an empty cc leaves that field
                // untouched. A null cc passes this test and is assigned.
                if (cc != "")
                {
                    ma.cc = cc;// Which mailid will bo in "CC:"
                }
                // bcc is always overwritten with this fixed list, whatever the caller passed.
                ma.bcc = "dev.one@vendor.example,dev.two@vendor.example";// by configuring different mailids in this it will send same mail to all these mailIds
                mailstatus = ma.send();
                return mailstatus;
            }

            catch (Exception ex)
            {
                mailstatus = ex.ToString();
                errorlog(ex.ToString(), "mail", "form", Convert.ToInt32(Session["student_id"]));
            }
            return mailstatus;
        }
        #endregion


        #region emailcontent
        /// <summary>
        /// Loads the student's payment row joined to its course, then builds an HTML table with
        /// application number, username (the email column), decrypted password and course name,
        /// plus a login link. If no row matches, it returns an empty string.
        /// </summary>
        public string BindEmailContentHTML(string stud_id)
        {
            Crypt crp = new Crypt();
            #region
            string strHTML = "";
            string appno = "";
            string username = "";
            string pass = "";
            string CourseName = "";
            string url = "ApplicantView";
            // The student id is encrypted up front with the same Crypt instance that later
            // decrypts the stored password. The result becomes the vH query value of the link.
            string query_encrypted = crp.EncryptForQueryString(stud_id);
            #endregion
            string strQuery = "select a.email as email,a.password as password,a.appno as appno,b.c_name as coursename from"
                       + " tb_1000_student_payment a join tb_5010_STBL_COURSE b on a.courseid = b.c_id "
                       + " where studid = '" + SqlText(stud_id) + "' ";
            DataSet dsString = dbu.executeQuery(strQuery);

            // Only the first row is read. A null DataSet or an empty first table skips the whole
            // body and leaves strHTML empty.
            if (dsString != null && dsString.Tables[0].Rows.Count > 0)
            {
                appno = dsString.Tables[0].Rows[0]["appno"].ToString();
                username = dsString.Tables[0].Rows[0]["email"].ToString();
                pass = dsString.Tables[0].Rows[0]["password"].ToString();
                pass = crp.Decrypt(pass);
                CourseName = dsString.Tables[0].Rows[0]["coursename"].ToString();
                // The link stays relative, so the sample id yields ApplicantView?vH= followed by
                // the encrypted text. The image sources below are relative ../emailer/images paths
                // as well.
                url = url + "?vH=" + query_encrypted;

                strHTML = "";
                strHTML += "<table bgcolor='#FFFFFF' leftmargin='0' topmargin='0' marginwidth='0' marginheight='0' style='font-family: tahoma;' border='0' width='700' cellpadding='0' cellspacing='0' align='center'> ";
                strHTML += "<tr> ";
                strHTML += "        <td colspan='3' bgcolor='#F7F7F7'><img src='../emailer/images/thank-u_01.jpg' style='display:block;'></td> ";
                strHTML += "</tr> ";
                strHTML += "<tr> <td style='width:165px;'><img src='../emailer/images/thank-u_03.jpg' style='display:block;'></td> ";
                strHTML += "<td colspan='2' bgcolor='#F7F7F7' style='padding: 0px 30px 0px 30px;'><h1>Greetings from OBLENIX</h1></td> ";
                strHTML += "</tr> ";
                strHTML += "<tr style='height: 100px;'> ";
                strHTML += "<td style='width:165px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "<td colspan='2' style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>Thank you for applying to OBLENIX. Please find below the details of your registration.</td> ";
                strHTML += "</tr> ";
                strHTML += "<tr> ";
                strHTML += "<td colspan='3'> ";
                strHTML += "<table border='0' width='100%' cellspacing='0' cellpadding='0'> ";
                strHTML += "<tr style='height: 50px;'> ";
                strHTML += "  <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "   <td style='width:115px; background: #EE3F3C; color: white;'>Application No:</td> ";
                strHTML += "  <td style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>" + appno + "</td> ";
                strHTML += "</tr> ";
                strHTML += " <tr style='height: 50px;'> ";
                strHTML += "   <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "    <td style='width:115px; background: #EE3F3C; color: white;'>Username:</td> ";
                strHTML += "    <td style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>" + username + "</td> ";
                strHTML += "  </tr> ";
                strHTML += " <tr style='height: 50px;'> ";
                strHTML += " <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "   <td style='width:115px; background: #EE3F3C; color: white;'>Password:</td> ";
                strHTML += "    <td style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>" + pass + "</td> ";
                strHTML += " </tr> ";
                strHTML += "  <tr style='height: 50px;'> ";
                strHTML += "      <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "      <td style='width:115px; background: #EE3F3C; color: white;'>Course:</td> ";
                strHTML += "        <td style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>" + CourseName + "</td> ";
                strHTML += "     </tr> ";
                strHTML += "      </table> ";
                strHTML += "        </td> ";
                strHTML += "</tr> ";
                strHTML += "<tr style='height: 50px;'> ";
                strHTML += "<td style='width:165px; background: #EE3F3C; color: white;'>&nbsp;</td> ";
                strHTML += "<td colspan='2' style='padding: 0px 30px 0px 30px; background: #F7F7F7;'>&nbsp;</td> ";
                strHTML += "</tr> ";
                strHTML += "<tr> ";
                strHTML += "<td colspan='3'> ";
                strHTML += "<table border='0' width='100%' cellspacing='0' cellpadding='0'> ";
                strHTML += "<tr style='height: 60px;'> ";
                strHTML += "<td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                // The link target is the url built above, so the href depends on the vH value
                // being set before this line.
                strHTML += "<td style='padding-left: 30px;'><a href='" + url + "'>Click here</a> to login and view your application details.</td> ";
                strHTML += "        <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "</tr> ";
                strHTML += "<tr style='height: 70px;'> ";
                strHTML += "        <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "        <td style='padding: 0px 30px 0px 30px; background: #FFCA08;'>For any assistance, please get in touch with us by phone or email and we will be happy to help.</ td > ";
                strHTML += "        <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "</tr> ";
                strHTML += "<tr style='height: 100px;'> ";
                strHTML += "        <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "        <td style='padding: 0px 30px 0px 30px; background: #FFCA08;'> ";
                strHTML += "        <table border='0' width='100%' cellspacing='0' cellpadding='0'> ";
                strHTML += "<tr> ";
                strHTML += "<td style='text-align: center;'><span><img src='../emailer/images/thank-u_08.jpg'></span><br /><span><h2>1800 000 0000  </ h2 ></ span ></ td > ";
                strHTML += "<td style='border-left-style: solid; border-left-width: 1px; padding-left: 4px; border-color: #F7F7F7;'>& nbsp;</ td > ";
                strHTML += "        <td style='text-align: center;'><span><img src='../emailer/images/thank-u_10.jpg'></span><br /><span><h2><a href='mailto:help@university.example'>help@university.example</a></ h2 ></ span ></ td > ";
                strHTML += "</tr> ";
                strHTML += "<tr> ";
                strHTML += "<td>&nbsp;</td> ";
                strHTML += "<td>&nbsp;</td> ";
                strHTML += "        <td>&nbsp;</td> ";
                strHTML += "</tr> ";
                strHTML += "        </table> ";
                strHTML += "</td> ";
                strHTML += "        <td style='width:50px; background: #EE3F3C;'>&nbsp;</td> ";
                strHTML += "</tr> ";
                strHTML += "<tr style='background: #EE3F3C; height:70px;'> ";
                strHTML += "<td >&nbsp;</td> ";
                strHTML += "<td style='color: white;'>Best Wishes,<br />Team OBLENIX</td> ";
                strHTML += "        <td>&nbsp;</td> ";
                strHTML += "        </tr> ";
                strHTML += "        </table> ";
                strHTML += "        </td>";
                strHTML += "</tr> ";
                strHTML += "</table> ";
            }
            return strHTML;
        }

        #endregion
        /// <summary>
        /// Looks up a lead by phone number and returns its ProspectID, or NA when the reply is
        /// empty, its ProspectID is null or empty, or anything throws.
        /// </summary>
        public string getLeadIdbyPhone(string phone)
        {
            string leadId = "NA";
            string url = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/RetrieveLeadByPhoneNumber?accessKey=YOUR_ACCESS_KEY&secretKey=YOUR_SECRET_KEY&phone=" + HttpUtility.UrlEncode(phone);
            // These ServicePointManager settings are process-wide. They apply to every later
            // outgoing request in the application, not just this call, and they enable TLS 1.0,
            // 1.1 and 1.2 together.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                HttpWebResponse response = (HttpWebResponse)req.GetResponse();
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    string result = sr.ReadToEnd();
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    dynamic data = "";
                    if (result != null && result != "")
                    {
                        // Deserialize<object> gives a dictionary for a JSON object. Indexing a
                        // missing ProspectID key, or a reply that is not an object, throws into
                        // the catch and leaves NA.
                        data = js.Deserialize<object>(result);
                        if (data["ProspectID"] != null && data["ProspectID"] != "")
                        {
                            leadId = Convert.ToString(data["ProspectID"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the phone number and the stack trace are written; the exception message
                // itself is not included.
                logger.write("get lead id by email catch for " + phone + " : " + ex.StackTrace.ToString());
            }
            return leadId;
        }
    }
}
