/*
 * Handles the second, academic step of a student application form. It validates the input, works
 * out a fee amount from nationality and school country, builds a JSON record of the marks, and
 * posts it to a lead endpoint using a bearer token fetched from a token endpoint first. Any error
 * text from those calls is collected and written, with a flag, next to the marks in
 * student_online, and the support table's stage then moves to 3. ReadErrorResponse turns a
 * WebException into the text kept for that error. The action relies on session keys set earlier in
 * the flow (student_id, typeofnation, sfb_schoolcountry, fname, email, appno) and returns a JSON
 * string.
 */
using System.Data;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using paytm;
using bratalix.Gutils;
using System;
using System.Web;
using System.Web.Mvc;
namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Returns "true" only after the student_online update yields a DataSet, and "false" on
        /// missing input or any exception; with no student_id in session it returns the initial
        /// empty string.
        /// </summary>
        [HttpPost]
        public ActionResult insertstage2(string tenthmarktype, string tenthyearofpassing, string tenthmarkper, string tenthmarkcgpa, string twyearofpassing, string twper, string twsclclg, string twelfthappearing, string typeofnation, string nriedu, string nricountry, string twelvpcmpercentage, string pgappearing, string pgyearofappearing, string pgpercentage, string ProspectID)
        {
            String Response = "";
            // Stays 0 when the posted typeofnation differs from the session value, and that 0 is
            // still written to the amount column.
            int amount = 0;
            String marks = "";
            try
            {
                // Both values are needed, one to pick the mark column and one for the fee
                // currency; if either is missing nothing is sent or stored.
                if (string.IsNullOrEmpty(typeofnation) || string.IsNullOrEmpty(tenthmarktype))
                {
                    Response = "false";
                }
                else
                {
                    if (Session["student_id"] != null)
                    {
                        // Any other mark type leaves marks as an empty string.
                        if (tenthmarktype == "Percentage")
                        {
                            marks = tenthmarkper;
                        }
                        else if (tenthmarktype == "CGPA")
                        {
                            marks = tenthmarkcgpa;
                        }
                        if (typeofnation == Session["typeofnation"].ToString() && Session["student_id"] != null)
                        {
                            // Example: "indian" with school country "111" takes the inr amount;
                            // "indian" with any other country, or "nri", takes the usd amount.
                            if (typeofnation == "indian" && Session["sfb_schoolcountry"].ToString() == "111")
                            {
                                amount = checkpaymentamount("inr");
                            }
                            else if (typeofnation == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                            {
                                amount = checkpaymentamount("usd");
                            }
                        }
                        // Strips percent signs, so "85%" becomes "85" before conversion and
                        // storage; twper and pgpercentage are dereferenced here, so a null for
                        // either throws and ends in the outer catch as "false".
                        marks = marks.Replace("%", "");
                        twper = twper.Replace("%", "");
                        pgpercentage = pgpercentage.Replace("%", "");
                        // These are process-wide ServicePointManager settings, so they affect
                        // every later HttpWebRequest in the application, not only the two below.
                        ServicePointManager.Expect100Continue = true;
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        string leadFirstName = Session["fname"].ToString();
                        string leadEmail = Session["email"].ToString();
                        String ResultMsg = "";
                        String IsException = "0";
                        // The course type decides whether graduation fields are included, and
                        // leadId is the remote record id that the payload targets.
                        String getCourseType = getcourseType(Convert.ToString(Session["student_id"]));
                        String leadId = getSalesForceId(Convert.ToString(Session["student_id"]));
                        // The JSON is built by hand; user-supplied values go through
                        // JavaScriptStringEncode so quotes and backslashes stay inside their
                        // string literals, while leadId and appno are inserted as they are.
                        string json = "{\"data\":{";
                        json += "\"id\":\"" + leadId + "\",";
                        json += "\"Marksin\":\"" + HttpUtility.JavaScriptStringEncode(tenthmarktype) + "\",";
                        json += "\"Enteryour10thmarks\":\"" + HttpUtility.JavaScriptStringEncode(getdecumalvalue(marks)) + "\",";
                        json += "\"selectyear10\":\"" + HttpUtility.JavaScriptStringEncode(tenthyearofpassing) + "\",";
                        json += "\"appearingforexamthisacademicyear12\":\"" + HttpUtility.JavaScriptStringEncode(twelfthappearing) + "\",";
                        // While the 12th exam is still being taken, "0.00" is sent instead of the
                        // converted percentage; the check is an exact match on "Yes".
                        json += "\"marks12\":\"" + HttpUtility.JavaScriptStringEncode(twelfthappearing == "Yes" ? "0.00" : getdecumalvalue(twper)) + "\",";                        
                        json += "\"selectyear12\":\"" + HttpUtility.JavaScriptStringEncode(twyearofpassing) + "\",";
                        json += "\"PcmPcbPecentage\":\"" + HttpUtility.JavaScriptStringEncode(twelfthappearing == "Yes" ? "0.00" : getdecumalvalue(twelvpcmpercentage)) + "\",";
                        json += "\"nameofschoolcollege\":\"" + HttpUtility.JavaScriptStringEncode(twsclclg) + "\",";
                        if (getCourseType == "PG")
                        {
                            json += "\"appearingforexamthisacademicyeargr\":\"" + HttpUtility.JavaScriptStringEncode(pgappearing) + "\",";
                            json += "\"selectyeargraduation\":\"" + HttpUtility.JavaScriptStringEncode(pgyearofappearing) + "\",";
                            // Sends "0.00" only when pgappearing is exactly "yes".
                            json += "\"GraduationPercentage\":\"" + HttpUtility.JavaScriptStringEncode(pgappearing == "yes" ? "0.00" : getdecumalvalue(pgpercentage)) + "\",";
                        }
                        json += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                        // The last property has no trailing comma, and the next line closes both
                        // the data object and the outer object.
                        json += "\"Company\":\"OBLENIX\"";
                        json += "}}";
                        try
                        {
                            // First call, to obtain an access token: the request stream is opened
                            // and closed, and the payload is only logged here.
                            HttpWebRequest request1 = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                            request1.ContentType = "application/json";
                            request1.Method = "POST";
                            using (var streamWriter = new StreamWriter(request1.GetRequestStream()))
                            {
                                logger.write("//// SalesForce-S2-TokenRequest " + leadFirstName + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + json + "/////");
                                streamWriter.Flush();
                                streamWriter.Close();
                            }
                            // GetResponse throws a WebException for error status codes, which the
                            // outer catch turns into error text.
                            var httpResponse1 = (HttpWebResponse)request1.GetResponse();
                            using (var streamReader1 = new StreamReader(httpResponse1.GetResponseStream()))
                            {
                                var result1 = streamReader1.ReadToEnd();
                                if (result1 != null && result1 != "")
                                {
                                    JavaScriptSerializer ser = new JavaScriptSerializer();
                                    dynamic deserializedResponse1 = ser.Deserialize<object>(result1);
                                    // The lead is posted only when the token response has a
                                    // non-empty access_token; otherwise the whole token response
                                    // becomes the error text.
                                    if (deserializedResponse1.ContainsKey("access_token") && !string.IsNullOrEmpty(deserializedResponse1["access_token"]))
                                    {
                                        string headerAuthorization = "Bearer " + deserializedResponse1["access_token"];
                                        try
                                        {
                                            request1 = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep2);
                                            request1.Headers.Add("authorization", headerAuthorization);
                                            request1.ContentType = "application/json";
                                            request1.Method = "POST";
                                            // The length is counted in UTF-8 bytes, which matches
                                            // StreamWriter's default UTF-8 encoding, so non-ASCII
                                            // names still fit the declared ContentLength.
                                            request1.ContentLength = Encoding.UTF8.GetByteCount(json);
                                            request1.KeepAlive = false;
                                            using (var streamWriter = new StreamWriter(request1.GetRequestStream()))
                                            {
                                                streamWriter.Write(json);
                                            }

                                            var httpResponseLeadStep2 = (HttpWebResponse)request1.GetResponse();
                                            using (var streamReader2 = new StreamReader(httpResponseLeadStep2.GetResponseStream()))
                                            {
                                                var leadResult = streamReader2.ReadToEnd();
                                                if (leadResult != null && leadResult != "")
                                                {
                                                    JavaScriptSerializer seruser = new JavaScriptSerializer();
                                                    dynamic deserializedResponse = seruser.Deserialize<object>(leadResult);
                                                    // A non-empty "id" in the reply counts as success
                                                    // and adds nothing to ResultMsg; a reply without
                                                    // "id" has its "message" value appended instead.
                                                    if (deserializedResponse.ContainsKey("id") && deserializedResponse["id"] != null)
                                                    {
                                                        if (!string.IsNullOrEmpty(deserializedResponse["id"]))
                                                        {
                                                            logger.write("//// SalesForce-S1-" + leadFirstName + "-" + leadEmail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + leadId + " /////");
                                                            loggersummary.write("//// SalesForce-S1-" + leadFirstName + "-" + leadEmail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + leadId + " /////");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        string message = Convert.ToString(deserializedResponse["message"]);
                                                        ResultMsg += message;
                                                        logger.write("//// SalesForce-S1:-" + leadFirstName + " - " + leadEmail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                    }
                                                }
                                                else
                                                {
                                                    // An empty reply appends an empty string, so it does
                                                    // not by itself raise the exception flag.
                                                    ResultMsg += Convert.ToString(leadResult);
                                                }
                                                // The raw reply is logged whether or not it was
                                                // accepted.
                                                logger.write("//// SalesForce-S2-" + leadFirstName + " - " + leadEmail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + leadResult);
                                            }
                                        }
                                        catch ( WebException e)
                                        {
                                            // Errors from the lead request alone land here; the
                                            // token call's errors are caught by the outer handler.
                                            string result = ReadErrorResponse(e);
                                            ResultMsg += result;
                                            logger.write("//// SalesForce-S2-Request" + leadFirstName + " - " + leadEmail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result + " /////");
                                        }
                                    }
                                    else
                                    {

                                        ResultMsg += result1;
                                        logger.write("//// SalesForce-S2-AccessToken :-" + leadFirstName + " - " + leadEmail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result1 + " /////");
                                    }
                                }
                            }
                        }
                        catch (WebException e)
                        {
                            string result = ReadErrorResponse(e);
                            ResultMsg += result;
                            logger.write("//// SalesForce-S2-TokenRequest" + leadFirstName + " - " + leadEmail + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result + " /////");
                        }
                        // Any collected text sets SF_Flag to 1; otherwise getSalesForceException
                        // is checked for this student, and any count above 0 also sets the flag.
                        if (!string.IsNullOrEmpty(ResultMsg))
                        {
                            IsException = "1";
                        }
                        else
                        {
                            int exceptionCheck = getSalesForceException(Convert.ToString(Session["student_id"]));
                            if (exceptionCheck > 0)
                            {
                                IsException = "1";
                            }
                        }
                        string update = "";
                        // Each text value goes through u.CleanQueryString, while amount and the
                        // student id pass through number conversion; ResultMsg is stored in
                        // SF_Status2 so the remote outcome stays with the row.
                        update = "update student_online set tenpassyear='" + u.CleanQueryString(tenthyearofpassing) + "',amount='" + u.CleanQueryString(Convert.ToString(amount)) + "',tenmarks='" + u.CleanQueryString(marks) + "',twelveappear='" + u.CleanQueryString(twelfthappearing) + "',twelvepassyear='" + u.CleanQueryString(twyearofpassing) + "',twelvemarks='" + u.CleanQueryString(twper) + "',twelvecollege='" + u.CleanQueryString(twsclclg) + "',grdstram='" + u.CleanQueryString(nriedu) + "',twelveotherstram='" + u.CleanQueryString(twelvpcmpercentage) + "',grdappear='" + u.CleanQueryString(pgappearing) + "',grdpassyear='" + u.CleanQueryString(pgyearofappearing) + "',grdmarks='" + u.CleanQueryString(pgpercentage) + "',trdate=getdate(),Pcountry='" + u.CleanQueryString(nricountry) + "',SF_Status2='" + u.CleanQueryString(ResultMsg) + "',SF_Flag=" + IsException + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";
                        DataSet ds1 = dbu.executeQuery(update);
                        // The support-table update, the session stage and the "true" result depend
                        // only on the first query returning a DataSet; the second query's result
                        // is not checked.
                        if (ds1 != null)
                        {
                            string update1 = "update tb_student_application_support set tenthmarktype='" + u.CleanQueryString(tenthmarktype) + "',complete_stage='3' where student_id=" + Convert.ToInt32(Session["student_id"]) + "";
                            DataSet dslog1 = dbu.executeQuery(update1);
                            // Records in session that this student has reached stage 3.
                            Session["stage"] = 3;
                            Response = "true";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches everything not handled above, such as missing session values or JSON
                // parsing errors, logs it against the student and returns "false".
                errorlog(e.ToString(), "insertstage2", "form", Convert.ToInt32(Session["student_id"]));
                Response = "false";
            }
            return Json(Response, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Prefers the body of the server's error reply, so the remote message ends up in
        /// SF_Status2; with no response at all, for example a timeout or a failed connection, it
        /// returns the exception message instead.
        /// </summary>
        private static string ReadErrorResponse(WebException e)
        {
            if (e.Response == null)
            {
                return e.Message;
            }
            // Disposing the WebResponse releases the underlying connection once the body has been
            // read.
            using (WebResponse response = e.Response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
