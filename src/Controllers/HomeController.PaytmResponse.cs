/*
 * Handles the payment gateway's post-back after a fee payment. It reads the posted form fields and
 * logs them, then asks the gateway's status endpoint about the order. It records the attempt in
 * tb_student_application_Payment_List. When STATUS is TXN_SUCCESS and the posted checksum
 * verifies, it updates the student's row and support stage and pushes a payment record to a CRM
 * through a token request and a lead request. It then redirects to Apply. Any other outcome ends
 * in a redirect to failurepayment.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using bratalix.Gutils;
using paytm;


namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        public ActionResult responsepaymentpt()
        {
            // The same merchant key is used both to sign the status request and to verify the
            // checksum the gateway posted back.
            string merchantKey = MERCHANT_KEY_PTM;

            // Every field starts as "NA" and keeps that value when the form omits it or posts an
            // empty string, so later concatenation and comparisons never meet null; for example, a
            // missing STATUS stays "NA" and fails the TXN_SUCCESS test further down.
            string MID = "NA", ORDERID = "NA", STATUS = "NA", TXNID = "NA", TXNAMOUNT = "NA", PAYMENTMODE = "NA", CURRENCY = "NA";
            string TXNDATE = "NA", RESPCODE = "NA", RESPMSG = "NA", GATEWAYNAME = "NA", BANKTXNID = "NA", BANKNAME = "NA", CHECKSUMHASH = "NA";

            // Each block below copies one form field over its "NA" default only when the field is
            // present and non-empty.
            if (Request.Form["MID"] != null && Request.Form["MID"] != String.Empty)
            {
                MID = Request.Form["MID"].ToString();
            }

            if (Request.Form["ORDERID"] != null && Request.Form["ORDERID"] != String.Empty)
            {
                ORDERID = Request.Form["ORDERID"].ToString();
            }

            if (Request.Form["STATUS"] != null && Request.Form["STATUS"] != String.Empty)
            {
                STATUS = Request.Form["STATUS"].ToString();
            }
           
            if (Request.Form["TXNID"] != null && Request.Form["TXNID"] != String.Empty)
            {
                TXNID = Request.Form["TXNID"].ToString();
            }

            if (Request.Form["TXNAMOUNT"] != null && Request.Form["TXNAMOUNT"] != String.Empty)
            {
                TXNAMOUNT = Request.Form["TXNAMOUNT"].ToString();
            }
            if (Request.Form["PAYMENTMODE"] != null && Request.Form["PAYMENTMODE"] != String.Empty)
            {
                PAYMENTMODE = Request.Form["PAYMENTMODE"].ToString();
            }
            if (Request.Form["CURRENCY"] != null && Request.Form["CURRENCY"] != String.Empty)
            {
                CURRENCY = Request.Form["CURRENCY"].ToString();
            }

            if (Request.Form["TXNDATE"] != null && Request.Form["TXNDATE"] != String.Empty)
            {
                TXNDATE = Request.Form["TXNDATE"].ToString();
            }

            if (Request.Form["RESPCODE"] != null && Request.Form["RESPCODE"] != String.Empty)
            {
                RESPCODE = Request.Form["RESPCODE"].ToString();
            }

            if (Request.Form["RESPMSG"] != null && Request.Form["RESPMSG"] != String.Empty)
            {
                RESPMSG = Request.Form["RESPMSG"].ToString();
            }
            if (Request.Form["GATEWAYNAME"] != null && Request.Form["GATEWAYNAME"] != String.Empty)
            {
                GATEWAYNAME = Request.Form["GATEWAYNAME"].ToString();
            }
            if (Request.Form["BANKTXNID"] != null && Request.Form["BANKTXNID"] != String.Empty)
            {
                BANKTXNID = Request.Form["BANKTXNID"].ToString();
            }

            if (Request.Form["BANKNAME"] != null && Request.Form["BANKNAME"] != String.Empty)
            {
                BANKNAME = Request.Form["BANKNAME"].ToString();
            }
            if (Request.Form["CHECKSUMHASH"] != null && Request.Form["CHECKSUMHASH"] != String.Empty)
            {
                CHECKSUMHASH = Request.Form["CHECKSUMHASH"].ToString();
            }
            // Never changes to anything else below, so every path that does not return the Apply
            // redirect ends at failurepayment.
            string returnUrl = "failurepayment";

            // Stays empty if the status call below fails, and that empty string is what the
            // payment-list insert then stores in its response column.
            string responseData = string.Empty;
            string inputData = "";



            inputData += "/****/ ORDERID : " + ORDERID;
            inputData += "/****/ MID : " + MID;
            inputData += "/****/ TXNID : " + TXNID;
            inputData += "/****/ TXNAMOUNT : " + TXNAMOUNT;
            inputData += "/****/ CURRENCY : " + CURRENCY;
            inputData += "/****/ STATUS: " + STATUS;
            inputData += "/****/ RESPCODE : " + RESPCODE;
            inputData += "/****/ RESPMSG : " + RESPMSG;
            inputData += "/****/ GATEWAYNAME : " + GATEWAYNAME;
            inputData += "/****/ BANKTXNID : " + BANKTXNID;
            inputData += "/****/ BANKNAME  :" + BANKNAME;
            inputData += "/****/ CHECKSUMHASH : " + CHECKSUMHASH;

            // Logging sits in its own try, so a logger failure records a stack trace and the
            // callback goes on.
            try
            {
                logger.write("Response Form Data : " + inputData);
            }
            catch (Exception ex)
            {
                logger.write("Response Form Data-catch ex: " + ex.StackTrace.ToString());
            }


            Dictionary<String, String> parameters = new Dictionary<String, String>();

            parameters.Add("MID", MID);
            parameters.Add("ORDERID", ORDERID);
            string newChecksum = CheckSum.generateCheckSum(merchantKey, parameters);

            parameters.Add("CHECKSUMHASH", newChecksum);

            Dictionary<String, String> postedParameters = new Dictionary<String, String>();
            // Holds every posted key except CHECKSUMHASH with its raw form value, including empty
            // ones, unlike the "NA"-defaulted locals; the checksum check further down runs over
            // exactly what the gateway posted.
            foreach (string key in Request.Form.Keys)
            {
                if (key != "CHECKSUMHASH")
                {
                    postedParameters.Add(key, Request.Form[key]);
                }
            }

            // The status request carries its JSON twice: appended to this query string after
            // "JsonData=", and again as the POST body.
            string statusUrl = ConfigurationManager.AppSettings["RESP_URL_PTM"] + "?" + "JsonData=";

            //************* For Transaction Status API********************

            try
            {
                // ServicePointManager settings are process-wide, so this TLS 1.2 choice applies to
                // every later outgoing request in the application, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Dictionary<String, String> parametersstatus = new Dictionary<String, String>();
                parametersstatus.Add("MID", MID);
                parametersstatus.Add("ORDERID", ORDERID);

                string checksum = CheckSum.generateCheckSum(merchantKey, parametersstatus);
                // The checksum is URL-encoded before it is stored, because the serialized JSON
                // ends up inside the request URL.
                var UrlEncodedChecksum = Server.UrlEncode(checksum);
                parametersstatus.Add("CHECKSUMHASH", UrlEncodedChecksum);
                // JavaScriptSerializer turns the dictionary into a flat JSON object of string
                // values.
                var resultstatus = (new JavaScriptSerializer().Serialize(parametersstatus));
                // Strips every backslash and unquotes values that are themselves objects, so
                // "x":"{...}", becomes "x":{...},; with only plain string values here, the last
                // two replacements find nothing to change.
                resultstatus = resultstatus.Replace("\\", "");
                resultstatus = resultstatus.Replace(":\"{", ":{");
                resultstatus = resultstatus.Replace("}\",", "},");

                string url = statusUrl + resultstatus;
                

                logger.write(url);
                logger.write(resultstatus);


                // Any failure in this request, including a non-success HTTP status, lands in the
                // catch below and leaves responseData empty; the callback carries on to record the
                // payment either way.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";

                using (var streamWriteruat = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriteruat.Write(resultstatus);
                }

                using (var streamReader = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
                {
                    responseData = streamReader.ReadToEnd();
                    loggerpgpt.write("Response Json :" + responseData);
                    
                }

            }

            catch (Exception ex)
            {
                loggerpgpt.write("catch message : " + ex.Message.ToString() + ex.StackTrace.ToString());
            }


            // The outer try sends any exception from the success path to failurepayment, after
            // logging the stack trace with the order id.
            try
            {
                // The payment-list insert has its own try, so a failed insert is only logged and
                // does not stop checksum verification or the student update.
                try
                {

                    // Amount and merchant reference come straight from the form and not from the
                    // "NA" defaults, so a missing field is stored as an empty string; each single
                    // quote is doubled so the value stays inside its SQL string literal.
                    string payment_sql = "insert into tb_student_application_Payment_List(feepayment,paymentdate,amount,orderInfo,\r\n                                                transactionNo,vpcmessage,Payment_mode,response)\r\n                                                values('1',getdate(),'" + (Request.Form["TXNAMOUNT"] ?? "").Replace("'", "''") + "','" + (Request.Form["MERC_UNQ_REF"] ?? "").Replace("'", "''") + "','" + TXNID.Replace("'", "''") + "','" + STATUS.Replace("'", "''") + "','Pay with Paytm','" + responseData.Replace("'", "''") + "')";
                    // The code treats a null DataSet from dbu.executeQuery as the insert not being
                    // saved.
                    if (dbu.executeQuery(payment_sql) == null)
                    {
                        loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + " not saved :" + payment_sql);
                    }
                }

                catch (Exception ex)
                {
                    loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + "Catch MSG :" + ex.ToString());
                }

                // Both conditions are required: a TXN_SUCCESS status with a checksum that does not
                // match postedParameters gets no student update and falls through to
                // failurepayment.
                if (STATUS== "TXN_SUCCESS" && CheckSum.verifyCheckSum(merchantKey, postedParameters, CHECKSUMHASH))
                {

                    // Drops the last four characters of ORDERID to get the application number,
                    // e.g. "1234ABCD" gives "1234"; an ORDERID shorter than four characters, such
                    // as the "NA" default, makes Remove throw and ends in the outer catch.
                    var refcode = ORDERID.Remove(ORDERID.Length - 4);
                    // Getting Student ID
                    string studentIdSql = "select top 1 * from student_online where appno = '" + refcode.Replace("'", "''") + "'";
                    // A non-null DataSet with no rows makes Rows[0] throw and reach the outer
                    // catch; a null one leaves Session["student_id"] and Session["appno"] as they
                    // were, and Convert.ToInt32 on a null session value gives 0.
                    DataSet ds = dbu.executeQuery(studentIdSql);
                    if (ds != null)
                    {
                        Session["student_id"] = Convert.ToInt32(ds.Tables[0].Rows[0]["studid"]);
                        Session["appno"] = Convert.ToInt32(ds.Tables[0].Rows[0]["appno"]);
                    }
                    // Updating student online

                    string updateSql = "update student_online set amount='" + Request.Form["TXNAMOUNT"].ToString().Replace("'", "''") + "', feepayment='1',paymentdate=getdate(),orderInfo='" + Convert.ToString(Session["appno"]) + "',transactionNo='" + TXNID.Replace("'", "''") + "',vpcmessage='" + STATUS.Replace("'", "''") + "',Payment_mode='Pay with Paytm',paymentsubmode='" + PAYMENTMODE.Replace("'", "''") + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                    // Only a non-null result from this update leads on to the stage update, the
                    // CRM push and the Apply redirect; a null result logs the gateway response and
                    // ends at failurepayment.
                    DataSet msd = dbu.executeQuery(updateSql);

                    if (msd != null)
                    {
                        // Already guaranteed by the check above, so this block always runs once
                        // the update has returned a DataSet.
                        if (STATUS == "TXN_SUCCESS")
                        {
                            // Stage 2 marks the application as past payment; Session["stage"] is
                            // set only when this update returns a DataSet.
                            string studsupportupdate = "update tb_student_application_support set complete_stage='2' where student_id='" + Convert.ToInt32(Session["student_id"]) + "'";

                            DataSet student = dbu.executeQuery(studsupportupdate);

                            if (student != null)
                            {
                                Session["stage"] = 2;

                            }
                            // Re-reads the row just updated, so amount and paymentdate reflect
                            // this payment; the CRM push is skipped when no row comes back.
                            string Studsql = "select * from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                            DataSet Studdata = dbu.executeQuery(Studsql);

                            if (Studdata != null && Studdata.Tables[0].Rows.Count > 0)
                            {
                                var name = Studdata.Tables[0].Rows[0]["fname"].ToString();
                                var email = Studdata.Tables[0].Rows[0]["email"].ToString();
                                var amount = Studdata.Tables[0].Rows[0]["amount"].ToString();
                                var date = Studdata.Tables[0].Rows[0]["paymentdate"].ToString();
                                var mobile = Studdata.Tables[0].Rows[0]["mobile"].ToString();
                                var appno = Studdata.Tables[0].Rows[0]["appno"].ToString();
                                var salesForceLeadId = Studdata.Tables[0].Rows[0]["crmleadguid"].ToString();
                                ServicePointManager.Expect100Continue = true;
                                // Widens the process-wide protocol list set earlier to TLS 1.0,
                                // 1.1 and 1.2 for the CRM calls and any later request.
                                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                                if (Session["ProspectID"] != null)
                                {
                                    salesForceLeadId = Session["ProspectID"].ToString();
                                }
                                var SalesForceStudName = name;
                                // Collects error text from every CRM step; an empty value at the
                                // end means no step reported a problem.
                                var salesForceError = "";
                                var exceptionLog = 0;

                                // The id sent to the CRM comes from getSalesForceId for the
                                // student and not from the crmleadguid column read above.
                                var id = getSalesForceId(Convert.ToString(Session["student_id"]));

                                // Builds {"data":{...}} by string concatenation with fixed payment
                                // mode and status values, the payment-sub-mode from the form and
                                // the application number from the session.
                                var json = "{\"data\":{";
                                json += "\"id\":\"" + id + "\",";
                                json += "\"paymentmode\":\"Pay with Paytm\",";
                                json += "\"paymentsubmode\":\"" + PAYMENTMODE + "\",";
                                json += "\"paymentstatus\":\"Paid\",";
                                json += "\"Status\":\"Paid\",";
                                // paymentdate is parsed with the current culture, converted from
                                // local time to UTC and written as yyyy-MM-ddTHH:mm:ssZ.
                                json += "\"paymentdate\":\"" + DateTime.Parse(date).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",";
                                json += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                                json += "\"Company\":\"OBLENIX\"";
                                json += "}}";


                                try
                                {

                                    // First of two CRM calls: a POST to SalesForceTokenurl whose
                                    // JSON response must carry a non-empty access_token before the
                                    // lead request is sent.
                                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                    httpWebRequest.ContentType = "application/json";
                                    httpWebRequest.Method = "POST";

                                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                                    {
                                        // Only the request data is logged here; the writer is
                                        // flushed and closed without writing json.
                                        logger.write("//// SalesForce-S3-Paytm-TokenRequest " + SalesForceStudName + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + json + "/////");

                                        streamWriter.Flush();
                                        streamWriter.Close();
                                    }

                                    // A non-success status throws WebException from GetResponse
                                    // and is handled by the catch below; an empty response body
                                    // skips every later step without adding any error text.
                                    HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                                    {
                                        string result = streamReader.ReadToEnd();

                                        if (result != null && result != "")
                                        {
                                            var parser = new JavaScriptSerializer();
                                            // Deserializing to object gives a dictionary for a
                                            // JSON object, which is why ContainsKey and indexing
                                            // work on the dynamic result.
                                            dynamic accessTokenObj = parser.Deserialize<object>(result);

                                            if (accessTokenObj.ContainsKey("access_token") && !string.IsNullOrEmpty(accessTokenObj["access_token"]))
                                            {
                                                try
                                                {
                                                    var accessToken = "Bearer " + accessTokenObj["access_token"];

                                                    // Second CRM call: the same json is posted to
                                                    // SalesForceLeadStep3 with the token as a Bearer
                                                    // authorization header.
                                                    httpWebRequest = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep3);
                                                    httpWebRequest.Headers.Add("authorization", accessToken);
                                                    httpWebRequest.ContentType = "application/json";
                                                    httpWebRequest.Method = "POST";
                                                    // ContentLength is set from the string's character
                                                    // count before the body is written.
                                                    httpWebRequest.ContentLength = json.Length;
                                                    httpWebRequest.KeepAlive = false;

                                                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                                                    {
                                                        streamWriter.Write(json);
                                                    }

                                                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                                                    using (var streamReader1 = new StreamReader(httpWebResponse.GetResponseStream()))
                                                    {
                                                        string result1 = streamReader1.ReadToEnd();

                                                        if (result1 != null && result1 != "")
                                                        {
                                                            var parser1 = new JavaScriptSerializer();
                                                            dynamic leadObj = parser1.Deserialize<object>(result1);

                                                            // A non-empty id in the reply counts as success and
                                                            // is logged to both logger and loggersummary; an id
                                                            // key with an empty value adds no error text and
                                                            // logs nothing here.
                                                            if (leadObj.ContainsKey("id") && leadObj["id"] != null)
                                                            {
                                                                if (!string.IsNullOrEmpty(leadObj["id"]))
                                                                {
                                                                    logger.write("//// SalesForce-S1-" + SalesForceStudName + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + id + " /////");
                                                                    loggersummary.write("//// SalesForce-S1-" + SalesForceStudName + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + id + " /////");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A reply without an id is taken as a failure, and
                                                                // its message field becomes the error text.
                                                                string message = Convert.ToString(leadObj["message"]);
                                                                salesForceError += message;
                                                                logger.write("//// SalesForce-S1:-" + SalesForceStudName + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + message + " /////");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // An empty reply appends an empty string, so on its
                                                            // own it does not flag an error.
                                                            salesForceError += Convert.ToString(result1);

                                                        }
                                                        logger.write("//// SalesForce-S3-" + SalesForceStudName + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result1);
                                                    }
                                                }
                                                catch (WebException ex)
                                                {
                                                    // ReadErrorResponse supplies the failing call's
                                                    // error text, which is both logged and added to
                                                    // salesForceError.
                                                    var errorResponse = ReadErrorResponse(ex);
                                                    salesForceError += errorResponse;
                                                    logger.write("//// SalesForce-S3-Paytm-Request" + SalesForceStudName + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");
                                                }


                                            }
                                            else
                                            {
                                                // When the token reply lacks a usable access_token,
                                                // the whole raw reply is kept as the error.
                                                salesForceError += result;
                                                logger.write("//// SalesForce-S3-Paytm-AccessToken :-" + SalesForceStudName + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result + " /////");
                                            }

                                        }
                                    }


                                }
                                catch (WebException ex)
                                {
                                    var errorResponse = ReadErrorResponse(ex);
                                    salesForceError += errorResponse;
                                    logger.write("//// SalesForce-S3-Paytm-TokenRequest" + SalesForceStudName + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + errorResponse + " /////");
                                }
                                // exceptionLog becomes 1 when any step produced error text, or,
                                // failing that, when getSalesForceException returns a count above
                                // 0 for the student; otherwise it stays 0.
                                if (!string.IsNullOrEmpty(salesForceError))
                                {
                                    exceptionLog = 1;
                                }
                                else
                                {
                                    var sfexcstatus = getSalesForceException(Convert.ToString(Session["student_id"]));
                                    if (sfexcstatus > 0)
                                    {
                                        exceptionLog = 1;
                                    }
                                }
                                string salesStudUpdateQuery = "";

                                // Saves the collected error text and the flag on the student's
                                // row; the result of this update is not checked.
                                salesStudUpdateQuery = "update student_online set SF_Status3='" + u.CleanQueryString(salesForceError) + "',SF_Flag=" + exceptionLog + " where studid=" + Convert.ToInt32(Session["student_id"]) + " ";
                                dbu.executeQuery(salesStudUpdateQuery);
                            }

                           // Reached once the stage has been set and any CRM push has been tried,
                           // whether or not that push succeeded; the student id goes to the Apply
                           // action through cr.EncryptForQueryString.
                           return RedirectToAction("Apply", new { student_id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });

                        }
                    }
                    else
                    {
                        loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + "Response :" + responseData);
                    }

                }
            }
            catch (Exception ex)
            {
                // Logs only the stack trace and not the exception message.
                loggerpgpt.write("///////////////////Payment Log For STUDENT APP NO: " + ORDERID + "Catch MSG :" + ex.StackTrace.ToString());
                returnUrl = "failurepayment";
            }
          
            return RedirectToAction(returnUrl);
        }
    }
}
