/*
 * Handles the payment gateway's return post for an application fee and turns it into either a
 * failure redirect or a recorded payment. The applicant's nationality and school country decide
 * which configured salt is used. The posted fields are then logged, and a "success" status is
 * accepted only if the recomputed hash matches the posted one. On a match, the payment is written
 * to the payment list and to the student row, the application is moved to stage 2, and the payment
 * is pushed to the CRM through a token request and a lead update. The CRM outcome is stored back
 * on the student row before the applicant is redirected to the Apply page.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Models;
using bratalix.Gutils;
using System.IO;
using System.Net;
using System.Data;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Every path ends in a redirect. It goes to "Apply" only after a verified success and a
        /// successful student update; otherwise it goes to "failurepayment". redirectAction stays
        /// empty only on the Apply path, which returns early.
        /// </summary>
        public ActionResult responsepayment()
        {
            string rs_msg = "";
            string redirectAction = "";
            String fromname = "OBLENIX";
            String fromaddress = "enrollments@university.example";
            string cc = "";
            string mailbody = "";
            String email = "developer@vendor.example";

            // This is the default salt; the nationality block below may swap it for IN_SALT before
            // the hash is rebuilt.
            String SALT = ConfigurationManager.AppSettings["SALT"];
            string sql = "";
            int appNo;
            // If udf4 is missing or not numeric, appNo stays 0, and both student_online lookups
            // search for appno 0.
            int.TryParse(Request.Form["udf4"], out appNo);

            #region "Handle typeof nation"
            try
            {
                sql = "select top 1 * from student_online where appno = " + appNo;
                DataSet dscountry = dbu.executeQuery(sql);
         
                // dbu.executeQuery returning null is treated as a failed query. A non-null set
                // with no rows throws at Rows[0], and the catch below logs it and keeps the
                // default salt.
                if (dscountry != null)
                {
                    Session["typeofnation"] = Convert.ToString(dscountry.Tables[0].Rows[0]["nationality"]);
                    Session["sfb_schoolcountry"] = Convert.ToString(dscountry.Tables[0].Rows[0]["schoolcountry"]);
                }
                if (Session["typeofnation"] != null)
                {
                    // Either an "nri" nationality or any school country other than "111" selects
                    // IN_SALT; both values come from the row just read.
                    if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                    {
                        SALT = ConfigurationManager.AppSettings["IN_SALT"] ;
                    }
                }
            }
            catch (Exception ex)
            {
                errorlog(ex.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
            }
            #endregion
            try
            {
                string hash_string = string.Empty;
                string hash = string.Empty;
                string merchantTxnId = string.Empty;
                // These fields are hashed in reverse order, after the salt and status.
                string hash_sequence = "key|txnid|amount|productinfo|firstname|email|udf1|udf2|udf3|udf4|udf5|udf6|udf7|udf8|udf9|udf10";
                string responseLog = "";
                // Each ToString here throws if that form field is absent. Control then skips to
                // the outer catch, which mails the error and redirects to failurepayment, so every
                // listed field must be posted.
                responseLog = responseLog + "/****/ mihpayid : " + Request.Form["mihpayid"].ToString();
                responseLog = responseLog + "/****/ mode : " + Request.Form["mode"].ToString();
                responseLog = responseLog + "/****/ status : " + Request.Form["status"].ToString();
                responseLog = responseLog + "/****/ key : " + Request.Form["key"].ToString();
                responseLog = responseLog + "/****/ txnid : " + Request.Form["txnid"].ToString();
                responseLog = responseLog + "/****/ amount: " + Request.Form["amount"].ToString();
                responseLog = responseLog + "/****/ productinfo : " + Request.Form["productinfo"].ToString();
                responseLog = responseLog + "/****/ firstname : " + Request.Form["firstname"].ToString();
                responseLog = responseLog + "/****/ email : " + Request.Form["email"].ToString();
                responseLog = responseLog + "/****/ phone : " + Request.Form["phone"].ToString();
                responseLog = responseLog + "/****/ udf1  :" + Request.Form["udf1"].ToString();
                responseLog = responseLog + "/****/ udf2 : " + Request.Form["udf2"].ToString();
                responseLog = responseLog + "/****/ udf3 : " + Request.Form["udf3"].ToString();
                responseLog = responseLog + "/****/ udf4  :" + Request.Form["udf4"].ToString();
                responseLog = responseLog + "/****/ Hash  : " + Request.Form["Hash"].ToString();
                responseLog = responseLog + "/****/ Error : " + Request.Form["Error"].ToString();
                responseLog = responseLog + "/****/ bankcode : " + Request.Form["bankcode"].ToString();
                responseLog = responseLog + "/****/ PG_TYPE : " + Request.Form["PG_TYPE"].ToString();
                responseLog = responseLog + "/****/ bank_ref_num : " + Request.Form["bank_ref_num"].ToString();
                responseLog = responseLog + "/****/ unmappedstatus : " + Request.Form["unmappedstatus"].ToString();
                loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + " : " + responseLog + "///////////////////");

                // Only the exact lowercase string "success" goes on to hash checking; any other
                // status, including a different casing, takes the failure branch.
                if (Request.Form["status"] == "success")
                {
                    String[] hash_Sequence = hash_sequence.Split('|');
                    // After reversing, the string is built as
                    // SALT|status|udf10|udf9|…|udf1|email|firstname|productinfo|amount|txnid|key.
                    // A field missing from the post adds an empty segment, so the number of
                    // separators never changes.
                    Array.Reverse(hash_Sequence);
                    hash_string = SALT + "|" + Request.Form["status"];

                    foreach (string hash_var in hash_Sequence)
                    {
                        hash_string = hash_string + "|";
                        hash_string = hash_string + (Request.Form[hash_var] != null ? Request.Form[hash_var] : "");
                    }

                    // The Generatehash512 result is lowercased before the comparison, so the
                    // posted "hash" must also be lowercase to match. The log lines above read the
                    // field "Hash", while this comparison reads "hash".
                    hash = Generatehash512(hash_string).ToLower();
                    if (hash != Request.Form["hash"])
                    {
                        rs_msg = "Hash value did not matched";
                        mailbody = rs_msg;
                        cc = rs_msg;
                        redirectAction = "failurepayment";
                        // A hash mismatch returns before any database write, so a tampered or
                        // mis-salted success leaves the records untouched.
                        return RedirectToAction(redirectAction);
                    }
                    else
                    {
                        // The merchant transaction id is captured only on a verified success; it
                        // is later stored as transactionNo in both tables.
                        merchantTxnId = Request.Form["txnid"];
                        rs_msg = "success";
                    }
                }
                else
                {
                    // Non-success statuses are logged through errorlog under the udf4 application
                    // number. If udf4 is not numeric, Convert.ToInt32 throws and the outer catch
                    // handles it instead.
                    rs_msg = Request.Form["status"].ToString();
                    errorlog(rs_msg, "responsepayment", "payment", Convert.ToInt32(Request.Form["udf4"]));
                    mailbody = rs_msg + "///////// APP NO /////// :" + Request.Form["udf4"].ToString();
                    cc = rs_msg;
                    redirectAction = "failurepayment";
                    return RedirectToAction(redirectAction);
                }

                // This re-reads the student to set Session student_id and appno, which every later
                // query and the final redirect depend on. A null result leaves those session
                // values as they were.
                sql = "select top 1 * from student_online where appno = " + appNo;

                DataSet ds11 = dbu.executeQuery(sql);

                if (ds11 != null)
                {
                    Session["student_id"] = Convert.ToInt32(ds11.Tables[0].Rows[0]["studid"]);
                    Session["appno"] = Convert.ToInt32(ds11.Tables[0].Rows[0]["appno"]);
                }

                try
                {
                    // The insert has its own try, so a failure here is only logged and the
                    // student_online update below still runs. Single quotes are doubled in the
                    // amount and transaction id.
                    sql = @"insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,
                                                transactionNo,vpcmessage,Payment_mode)
                                                values('1',getdate(),'" + Request.Form["amount"].ToString().Replace("'", "''") + "','" + Convert.ToString(Session["appno"]) + "','" + Convert.ToString(merchantTxnId).Replace("'", "''") + "','" + Request.Form["status"].ToString() + "','Pay with PayU')";
                    if (dbu.executeQuery(sql) == null)
                    {
                        loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + " not saved :" + sql);
                    }
                }
                catch (Exception ex)
                {
                    loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + "Catch MSG :" + ex.ToString());
                }
                // The row is matched by Session student_id; if that session value is null,
                // Convert.ToInt32 yields 0.
                sql = "update student_online set  feepayment='1',paymentdate=getdate(),orderInfo='" + Convert.ToString(Session["appno"]) + "',transactionNo='" + Convert.ToString(merchantTxnId).Replace("'", "''") + "',vpcmessage='" + rs_msg + "',Payment_mode='Pay with PayU',paymentsubmode='' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";

                DataSet dsss = dbu.executeQuery(sql);

                // A null result from the update sends control to the else branch, which mails "ds
                // error" and ends at the failurepayment redirect.
                if (dsss != null)
                {
                    // rs_msg is always "success" at this point, because every other path has
                    // already returned.
                    if (rs_msg == "success")
                    {
                        // Stage 2 is written only after the payment update succeeded; Session
                        // stage is set only if this second update also reports success.
                        sql = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";
                        DataSet dsss2 = dbu.executeQuery(sql);
                        if (dsss2 != null)
                            Session["stage"] = 2;

                        // The amount, payment date, and contact fields are read back from the
                        // just-updated row, so paymentdate reflects the getdate() value stored
                        // above.
                        sql = "select * from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";

                        DataSet ds123 = dbu.executeQuery(sql);
                        if (ds123 != null && ds123.Tables[0].Rows.Count > 0)
                        {
                            string ApplicantName = (ds123.Tables[0].Rows[0]["fname"]).ToString();
                            string parentEmail = (ds123.Tables[0].Rows[0]["email"]).ToString();
                            string paidamount = (ds123.Tables[0].Rows[0]["amount"]).ToString();
                            string paymentdate = (ds123.Tables[0].Rows[0]["paymentdate"]).ToString();
                            string contactNumber = (ds123.Tables[0].Rows[0]["mobile"]).ToString();
                            string ApplicationNumber = (ds123.Tables[0].Rows[0]["appno"]).ToString();
                            string crmLeadGUID = (ds123.Tables[0].Rows[0]["crmleadguid"]).ToString();
                            // ServicePointManager settings are static, so they apply to every
                            // later outgoing request in the application domain, not just the two
                            // CRM calls below.
                            ServicePointManager.Expect100Continue = true;
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                            if (Session["ProspectID"] != null)
                            {
                                crmLeadGUID = Session["ProspectID"].ToString();
                            }

                            string name = ApplicantName;
                            string salesForceError = string.Empty;
                            int flag = 0;
                            string SalesforceId = getSalesForceId(Convert.ToString(Session["student_id"]));
                            // The CRM payload is concatenated by hand into {"data":{...}} with
                            // fixed mode and status values; only the id, payment date, and
                            // application number vary.
                            string data = "{\"data\":{";
                            data += "\"id\":\"" + SalesforceId + "\",";
                            data += "\"paymentmode\":\"" + "Pay with PayU" + "\",";
                            data += "\"paymentsubmode\":\"" + "" + "\",";
                            data += "\"paymentstatus\":\"" + "Paid" + "\",";
                            data += "\"Status\":\"" + "Paid" + "\",";
                            // The stored date is parsed with the server culture, converted from
                            // local time to UTC, and written in ISO form with a trailing Z.
                            data += "\"paymentdate\":\"" + DateTime.Parse(paymentdate).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
                            data += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                            data += "\"Company\":\"OBLENIX\"";
                            data += "}}";

                            try
                            {
                                // First call: fetch an access token. The writer is opened on the
                                // request stream and closed after logging, and only then is the
                                // token response read.
                                HttpWebRequest requestToken = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                requestToken.ContentType = "application/json"; requestToken.Method = "POST";

                                using (StreamWriter streamWriter = new StreamWriter(requestToken.GetRequestStream()))
                                {
                                    logger.write("//// SalesForce-S3-PayU-TokenRequest " + name + "-" + parentEmail + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + data + "/////");
                                    streamWriter.Flush();
                                    streamWriter.Close();
                                }
                                HttpWebResponse httpResponse = (HttpWebResponse)requestToken.GetResponse();
                                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    var result = streamReader.ReadToEnd();
                                    if (result != null && result != "")
                                    {
                                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                                        // Deserializing to dynamic yields a string-keyed
                                        // dictionary, which is why ContainsKey is used. A missing
                                        // or empty access_token sends the raw response into
                                        // salesForceError instead of making the lead call.
                                        var obj = serializer.Deserialize<dynamic>(result);
                                        if (obj.ContainsKey("access_token") && !string.IsNullOrEmpty(obj["access_token"]))
                                        {
                                            try
                                            {
                                                // Second call: the bearer token authorizes a POST of
                                                // the same payload to the step-3 lead endpoint.
                                                string LeadAuth = "Bearer " + obj["access_token"];
                                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep3);
                                                request.Headers.Add("authorization", LeadAuth);
                                                request.ContentType = "application/json";
                                                request.Method = "POST";
                                                request.ContentLength = data.Length;
                                                request.KeepAlive = false;
                                                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                                                {
                                                    streamWriter.Write(data);
                                                }
                                                HttpWebResponse httpResponse1 = (HttpWebResponse)request.GetResponse();
                                                using (var streamReader1 = new StreamReader(httpResponse1.GetResponseStream()))
                                                {
                                                    var result1 = streamReader1.ReadToEnd();
                                                    if (result1 != null && result1 != "")
                                                    {
                                                        var serializer1 = new System.Web.Script.Serialization.JavaScriptSerializer();
                                                        var obj1 = serializer1.Deserialize<dynamic>(result1);
                                                        // A non-empty "id" in the response counts as success
                                                        // and leaves salesForceError unchanged; otherwise
                                                        // the response's "message" is appended as the error.
                                                        if (obj1.ContainsKey("id") && obj1["id"] != null)
                                                        {
                                                            if (!string.IsNullOrEmpty(obj1["id"]))
                                                            {
                                                                logger.write("//// SalesForce-S1-" + name + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + SalesforceId + " /////");
                                                                loggersummary.write("//// SalesForce-S1-" + name + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + SalesforceId + " /////");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            string message = Convert.ToString(obj1["message"]);
                                                            salesForceError = salesForceError + message;
                                                            logger.write("//// SalesForce-S1:-" + name + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty body from the lead call is also treated
                                                        // as an error, but appending it adds no text, so the
                                                        // flag then depends on getSalesForceException.
                                                        salesForceError = salesForceError + Convert.ToString(result1);
                                                    }
                                                    logger.write("//// SalesForce-S2-PayU-" + name + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result1);
                                                }
                                            }
                                            catch (WebException ex)
                                            {
                                                // A WebException from the lead call is converted by
                                                // ReadErrorResponse into text, which is appended so
                                                // the failure is recorded on the student row.
                                                string result3 = ReadErrorResponse(ex);
                                                salesForceError = salesForceError + result3;
                                                logger.write("//// SalesForce-S3-PayU-Request" + name + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result3 + " /////");
                                            }
                                        }
                                        else
                                        {
                                            salesForceError = salesForceError + result;
                                            logger.write("//// SalesForce-S3-PayU-AccessToken :-" + name + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result + " /////");
                                        }
                                    }
                                }
                            }
                            catch (WebException ex)
                            {
                                // This outer WebException catch covers the token request and any
                                // web error not caught inside. Other exception types reach the
                                // method's outer catch and end in failurepayment, even though the
                                // payment is already stored.
                                string result2 = ReadErrorResponse(ex);
                                salesForceError = salesForceError + result2;
                                logger.write("//// SalesForce-S3-PayU-TokenRequest" + name + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result2 + " /////");
                            }

                            // SF_Flag becomes 1 when this run collected error text, or when
                            // getSalesForceException reports a count above zero for the student;
                            // otherwise it stays 0.
                            if (!string.IsNullOrEmpty(salesForceError))
                            {
                                flag = 1;
                            }
                            else
                            {
                                int cnt = getSalesForceException(Convert.ToString(Session["student_id"]));

                                if (cnt > 0)
                                {
                                    flag = 1;
                                }
                            }
                            string strQry = "";
                            // The accumulated error text, passed through u.CleanQueryString, goes
                            // to SF_Status3. With no errors an empty value is stored, which clears
                            // any earlier status for the student.
                            strQry = "update student_online set SF_Status3='" + u.CleanQueryString(salesForceError) + "',SF_Flag=" + flag + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";
                            dbu.executeQuery(strQry);
                        }
                        else
                        {
                            loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + "Response :" + rs_msg);
                        }
                        // The student id is passed to Apply as an encrypted query-string value
                        // built by cr.EncryptForQueryString.
                        return RedirectToAction("Apply", new { student_id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                    }
                }
                else
                {
                    // This path does not return here; redirectAction is set so the final return
                    // sends the applicant to failurepayment after the mail and log.
                    cc = "ds error";
                    redirectAction = "failurepayment";
                    mail_common(fromname, fromaddress, mailbody, email, cc, "");
                    loggerpg.write("///////////////////Payment Log For STUDENT APP NO: " + Request.Form["udf4"].ToString() + "Response :" + rs_msg);
                }
            }
            catch (Exception ex)
            {
                // Any unhandled exception, including missing form fields or bad udf4 values, is
                // logged, mailed with the application number, and turned into a failure redirect.
                rs_msg = ex.ToString();
                errorlog(rs_msg, "responsepayment", "payment", Convert.ToInt32(Request.Form["udf4"]));
                mailbody = rs_msg + "///////// APP NO /////// :" + Request.Form["udf4"].ToString();
                cc = "payment try catch error";
                mail_common(fromname, fromaddress, mailbody, email, cc, "");
                redirectAction = "failurepayment";
            }
            // This is reached only from the update-failure branch or the outer catch, and both set
            // redirectAction to failurepayment.
            return RedirectToAction(redirectAction);
        }
    }

}
