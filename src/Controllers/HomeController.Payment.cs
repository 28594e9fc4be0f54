/*
 * Payment actions in the home controller turn an applicant's session state into an auto-submitting
 * HTML form that sends the browser to one of two payment gateways. PaymentPT and Payment both read
 * the nationality flags in session to price the fee, load the applicant's contact row from
 * student_online, store the amount in Session["amount"] and build the gateway request. PaymentPT
 * goes through PreparePOSTFormPT, which adds a checksum. Payment builds a pipe-joined hash string
 * and posts through PreparePOSTForm. Both return the form markup as raw content, and the callback
 * URLs they set point back to actions on this controller.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using bratalix.Gutils;
using System.Web.Mvc;
using bratalix.Models;
using System.Configuration;
using System.Web.Script.Serialization;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        [HttpPost]
        public ActionResult PaymentPTTest()
        {
            // Callback path is built from the current request host, so the gateway returns to
            // whichever host served this request, always over https.
            string strcallbackurl = "https://" + Request.Url.Host + "/home/responsepaymentpt";
            string strprice = "1";
            // The fixed amount is stored in session just as the real flows do, so later steps can
            // read it.
            Session["amount"] = strprice;
            string strmailid = "";
            string strmobile = "";
            string strcustid = "";
            string servertxnid = "init";
            string checkorderid = "";
            Random r = new Random();
            // Next(1000, 9999) excludes its upper bound, so this yields a four-digit number from
            // 1000 to 9998.
            string custid = r.Next(1000, 9999).ToString();

            //PG-PT Integration
            string custid_pt = "cus" + custid;
            // CUST_ID receives the bare number and ORDER_ID receives the "cus" prefixed form, for
            // example 4821 and "cus4821".
            checkorderid = custid;
            strmailid = "test.applicant@mail.example";
            strmobile = "9000000000";
            strcustid = custid_pt;
            try
            {
                // Unlike PaymentPT, INDUSTRY_TYPE_ID and WEBSITE are literals here rather than
                // read from configuration.
                Dictionary<String, String> paytmParams = new Dictionary<string, string>();
                paytmParams.Add("MID", ConfigurationManager.AppSettings["MID_PTM"].ToString());
                paytmParams.Add("CHANNEL_ID", "WEB");
                paytmParams.Add("INDUSTRY_TYPE_ID", "PrivateEducation");
                paytmParams.Add("WEBSITE", "WEBPROD");
                paytmParams.Add("EMAIL", strmailid);
                paytmParams.Add("MOBILE_NO", strmobile);
                paytmParams.Add("CUST_ID", checkorderid);
                paytmParams.Add("ORDER_ID", strcustid);
                paytmParams.Add("TXN_AMOUNT", strprice);
                paytmParams.Add("CALLBACK_URL", strcallbackurl);
                // The order id is also appended as a query parameter on the gateway URL, matching
                // ORDER_ID in the posted fields.
                string s = ConfigurationManager.AppSettings["BASE_URL_PTM"] + "?orderid=" + strcustid;
                // The returned value is the complete HTML page, which is logged and then sent back
                // as the response body.
                servertxnid = PreparePOSTFormPT(s, paytmParams);
                loggerpgpt.write(servertxnid);
            }
            catch (Exception e)
            {
                loggerpgpt.write("PG-PT Catch" + e.StackTrace.ToString());
            }
            // On an exception servertxnid still holds "init", so the caller receives that literal
            // instead of a form.
            return Content(servertxnid);
        }
        [HttpPost]
        public ActionResult PaymentPT()
        {

            // The amount stays 0 when either session flag is missing, or when typeofnation is
            // neither "indian" nor "nri" while the school country is "111".
            int intpaymentamount = 0;
            try
            {
                //Calculate amount based on nationality
                if (Session["typeofnation"] != null && Session["student_id"] != null)
                {
                    // Country code "111" decides the currency together with nationality: an
                    // "indian" applicant with a school outside "111" falls through to the USD
                    // branch.
                    if (Session["typeofnation"].ToString() == "indian" && Session["sfb_schoolcountry"].ToString() == "111")
                    {

                        intpaymentamount = checkpaymentamount("inr");
                    }
                    else if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                    {
                        intpaymentamount = checkpaymentamount("usd");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while pricing, including a missing sfb_schoolcountry entry, logs
                // under the "insertstage3" label and shows the Payment view without contacting the
                // gateway.
                errorlog(ex.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
                return View("Payment");
            }
            string strcallbackurl = "https://" + Request.Url.Host + "/home/responsepaymentpt";
            string checkprice = intpaymentamount.ToString();
            Session["amount"] = checkprice;
            // The session id passes through Convert.ToInt32 before being placed in the query, so
            // only an integer reaches the SQL text.
            string sqlquery = "select top 1 appno,fname,email,mobile,studid from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            string strmailid = "";
            string strmobile = "";
            string servertxnid = "init";
            string checkorderid = "";
            DataSet ds = dbu.executeQuery(sqlquery);
            // When no row matches, no form is built and the response is the literal "init".
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                checkorderid = ds.Tables[0].Rows[0]["studid"].ToString();
                strmailid = ds.Tables[0].Rows[0]["email"].ToString();
                strmobile = ds.Tables[0].Rows[0]["mobile"].ToString();
                // Session student id is rewritten from the row, keeping it as an int regardless of
                // how it was stored before.
                Session["student_id"] = Convert.ToInt32(ds.Tables[0].Rows[0]["studid"]);
                string appno = ds.Tables[0].Rows[0]["appno"].ToString();
                Random r = new Random();
                string custid = r.Next(1000, 9999).ToString();
                // Order id is the application number followed by four random digits, for example
                // "A123" and 4821 give "A1234821", so repeated attempts for one applicant get
                // distinct order ids.
                custid = appno + custid;
                //PG-PT Integration
                try
                {
                    Dictionary<String, String> paytmParams = new Dictionary<string, string>();
                    paytmParams.Add("MID", ConfigurationManager.AppSettings["MID_PTM"].ToString());
                    paytmParams.Add("CHANNEL_ID", "WEB");
                    paytmParams.Add("INDUSTRY_TYPE_ID", ConfigurationManager.AppSettings["INDUSTRY_TYPE_ID_PTM"].ToString());
                    paytmParams.Add("WEBSITE", ConfigurationManager.AppSettings["WEBSITE_PTM"].ToString());
                    paytmParams.Add("EMAIL", strmailid);
                    paytmParams.Add("MOBILE_NO", strmobile);
                    paytmParams.Add("CUST_ID", checkorderid);
                    paytmParams.Add("ORDER_ID", custid);
                    paytmParams.Add("TXN_AMOUNT", checkprice);
                    paytmParams.Add("CALLBACK_URL", strcallbackurl);
                    // MERC_UNQ_REF joins application number and first name with underscores and
                    // ends in "_AFF".
                    paytmParams.Add("MERC_UNQ_REF", appno + "_" + ds.Tables[0].Rows[0]["fname"].ToString() + "_AFF");
                    string s = ConfigurationManager.AppSettings["BASE_URL_PTM"] + "?orderid=" + custid;
                    servertxnid = PreparePOSTFormPT(s, paytmParams);
                    loggerpgpt.write(servertxnid);
                }
                catch (Exception e)
                {
                    loggerpgpt.write("PG-PT Catch" + e.StackTrace.ToString());
                    // A failure while building the gateway request shows the Payment view rather
                    // than returning partial markup.
                    return View("Payment");
                }
            }
            else
            {
                errorlog("dsnull", "payment", "payment", Convert.ToInt32(Session["student_id"]));
            }
            return Content(servertxnid);
        }
        [HttpPost]
        public ActionResult Payment()
        {

            // txnid and hash may come from the posted form; when absent they are generated below.
            string txnid = string.Empty;
            string payuaction = string.Empty;
            string hash = string.Empty;
            string mobile = "", fname = "", mailid = "", appno = "";
            string productType = "oblenix online application form";
            string surl = "https://" + Request.Url.Host + "/home/responsepayment";
            string furl = "https://" + Request.Url.Host + "/home/failurepayment";
            // Default merchant credentials; the USD branch below replaces them with the IN_
            // settings, so key and salt always match the chosen currency.
            string merchantKey = ConfigurationManager.AppSettings["MERCHANT_KEY"];
            string salt = ConfigurationManager.AppSettings["SALT"];
            int intpaymentamount = 0;
            try
            {
                //Calculate amount based on nationality
                if (Session["typeofnation"] != null && Session["student_id"] != null)
                {
                    if (Session["typeofnation"].ToString() == "indian" && Session["sfb_schoolcountry"].ToString() == "111")
                    {

                        intpaymentamount = checkpaymentamount("inr");
                    }
                    else if (Session["typeofnation"].ToString() == "nri" || Session["sfb_schoolcountry"].ToString() != "111")
                    {
                        merchantKey = ConfigurationManager.AppSettings["IN_MERCHANT_KEY"];
                        salt = ConfigurationManager.AppSettings["IN_SALT"];
                        intpaymentamount = checkpaymentamount("usd");
                    }
                }
            }
            catch (Exception ex)
            {
                errorlog(ex.ToString(), "insertstage3", "form", Convert.ToInt32(Session["student_id"]));
                // Pricing failures log and return this action's default view with no gateway
                // redirect.
                return View();
            }
            string checkprice = intpaymentamount.ToString();
            Session["amount"] = checkprice;
            string sqlquery = "select top 1 appno,fname,email,mobile,studid from student_online where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            DataSet dsprice = dbu.executeQuery(sqlquery);
            if (dsprice != null && dsprice.Tables[0].Rows.Count > 0)
            {
                fname = dsprice.Tables[0].Rows[0]["fname"].ToString();
                mailid = dsprice.Tables[0].Rows[0]["email"].ToString();
                mobile = dsprice.Tables[0].Rows[0]["mobile"].ToString();
                Session["student_id"] = Convert.ToInt32(dsprice.Tables[0].Rows[0]["studid"]);
                appno = dsprice.Tables[0].Rows[0]["appno"].ToString();


                try
                {
                    string[] hashVarsSeq;
                    string hash_string = string.Empty;
                    // A posted txnid is reused as is; otherwise one is derived so every attempt
                    // gets a fresh 20-character reference.
                    if (string.IsNullOrEmpty(Request.Form["txnid"])) // Generating txnid
                    {
                        // The input combines a new GUID with the current time, and only the first
                        // 20 characters of the hash are kept as txnid.
                        string strHash = Generatehash512(Guid.NewGuid().ToString() + DateTime.Now);
                        txnid = strHash.Substring(0, 20);
                    }
                    else
                    {
                        txnid = Request.Form["txnid"];
                    }
                    // A posted hash skips generation entirely and is forwarded unchanged with the
                    // locally computed fields.
                    if (string.IsNullOrEmpty(Request.Form["hash"])) // generating hash value
                    {
                        // Every field that goes into the hash or the form must be non-empty; an
                        // applicant row with a blank name, email or mobile stops here with the
                        // default view.
                        if (string.IsNullOrEmpty(merchantKey) || string.IsNullOrEmpty(txnid) || string.IsNullOrEmpty(checkprice)
                                || string.IsNullOrEmpty(fname) || string.IsNullOrEmpty(mailid) || string.IsNullOrEmpty(mobile)
                                || string.IsNullOrEmpty(productType) || string.IsNullOrEmpty(surl) || string.IsNullOrEmpty(furl)
                              )
                        {
                            return View();
                        }
                        else
                        {
                            // The configured sequence decides both which values enter the hash and
                            // their order, so it must list fields in the order the gateway
                            // expects.
                            hashVarsSeq = ConfigurationManager.AppSettings["hashSequence"].Split('|'); // spliting hash sequence from config
                            hash_string = "";

                            // Each name in the sequence adds its value plus a trailing pipe; for a
                            // sequence "key|txnid|amount" with key K, txnid T and amount 1500 the
                            // string becomes "K|T|1500|" before the salt is added.
                            foreach (string hash_var in hashVarsSeq)
                            {
                                if (hash_var == "key")
                                {
                                    hash_string = hash_string + merchantKey;
                                    hash_string = hash_string + '|';
                                }

                                else if (hash_var == "txnid")
                                {
                                    hash_string = hash_string + txnid;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "productinfo")
                                {
                                    hash_string = hash_string + productType;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "firstname")
                                {
                                    hash_string = hash_string + fname;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "email")
                                {
                                    hash_string = hash_string + mailid;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "amount")
                                {
                                    // Amount is formatted with "g29" so it matches the value
                                    // posted in the form exactly; 1500.00 would become "1500".
                                    hash_string = hash_string + Convert.ToDecimal(checkprice.Trim()).ToString("g29");
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf1")
                                {
                                    hash_string = hash_string + fname;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf2")
                                {
                                    hash_string = hash_string + mailid;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf3")
                                {
                                    hash_string = hash_string + mobile;
                                    hash_string = hash_string + '|';
                                }
                                else if (hash_var == "udf4")
                                {
                                    hash_string = hash_string + appno;
                                    hash_string = hash_string + '|';
                                }
                                else
                                {
                                    // Names not handled above take the posted form value of that
                                    // name, or an empty string, so empty placeholders in the
                                    // sequence still add a pipe and keep positions aligned.
                                    hash_string = hash_string + (Request.Form[hash_var] != null ? Request.Form[hash_var] : "");
                                    hash_string = hash_string + '|';
                                }
                            }

                            // Salt goes last with no separator after it.
                            hash_string += salt;// appending SALT

                            // The digest is lowercased before it is posted.
                            hash = Generatehash512(hash_string).ToLower();         //generating hash
                            payuaction = ConfigurationManager.AppSettings["PAYU_BASE_URL"]
                             + "/_payment";// setting URL
                        }
                    }
                    else if (!string.IsNullOrEmpty(Request.Form["hash"]))
                    {
                        // Forwarded hashes are not recomputed, so they must already match the
                        // posted fields.
                        hash = Request.Form["hash"];
                        payuaction = ConfigurationManager.AppSettings["PAYU_BASE_URL"]
                                  + "/_payment";
                    }

                    if (!string.IsNullOrEmpty(hash))
                    {
                        // The transaction reference is written to the applicant row before the
                        // redirect, so the gateway response can be matched back to the student;
                        // single quotes are doubled for the SQL literal.
                        string sqlquery4 = "update student_online set merchTxnRef='" + txnid.Replace("'", "''") + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                        DataSet dscheckpay4 = dbu.executeQuery(sqlquery4);
                        // The form is returned only when the update call returns a DataSet;
                        // otherwise control falls through to the default view.
                        if (dscheckpay4 != null)
                        {
                            Hashtable data = new Hashtable(); // adding values in hash table for data post
                            data.Add("hash", hash);
                            data.Add("key", merchantKey);
                            data.Add("txnid", txnid);
                            // Same "g29" formatting as in the hash string, so the posted amount
                            // and the hashed amount are identical text.
                            string amount = Convert.ToDecimal(checkprice.Trim()).ToString("g29");// eliminating trailing zeros
                            checkprice = amount;
                            data.Add("amount", amount);
                            data.Add("productinfo", productType);
                            data.Add("firstname", fname);
                            data.Add("email", mailid);
                            data.Add("surl", surl);
                            data.Add("furl", furl);
                            data.Add("udf1", fname);
                            data.Add("udf2", mailid);
                            data.Add("udf3", mobile);
                            data.Add("udf4", appno);
                            // The hidden fields carry every value the hash covers, plus the
                            // success and failure URLs.
                            string strform = PreparePOSTForm(payuaction, data);
                            return Content(strform);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged under the "payment" label and the action ends with the
                    // default view.
                    errorlog(e.ToString(), "payment", "payment", Convert.ToInt32(Session["student_id"]));
                }
            }
            else
            {
                errorlog("dsnull", "payment", "payment", Convert.ToInt32(Session["student_id"]));
            }
            // Reached on every path that did not return a form: no student row, failed update, or
            // a caught exception.
            return View();
        }

        /// <summary>
        /// Generates the checksum and builds the self-submitting form that requests a transaction from the server
        /// </summary>
        /// <param name="url"> Request URL </param>
        /// <param name="parameters"> Parameters necessary for a Request parameters as defined by Pay TM </param>
        /// <returns>
        /// HTML FORM to be submitted to the server
        /// </returns>
        private string PreparePOSTFormPT(string url, Dictionary<string, string> parameters)
        {
            //Set up the Form
            string checkSum = paytm.CheckSum.generateCheckSum(MERCHANT_KEY_PTM, parameters);
            // Checksum is computed over the raw parameter values before any HTML encoding; the
            // browser decodes the entities on submit, so the gateway receives the same values that
            // were signed.
            string strform1 = "<html>";
            strform1 += "<head>";
            strform1 += "<title>Merchant Check Out Page</title>";
            strform1 += "</head>";
            strform1 += "<body>";
            strform1 += "<center><h1>Please do not refresh this page...</h1></center>";
            strform1 += @"<form method='post' action='" + url + "' name='f1'>";
            strform1 += "<table border='1'>";
            strform1 += "<tbody>";

            //POST form is prepared by looping through the parameters sent
            foreach (string key in parameters.Keys)
            {
                // Each dictionary entry becomes one hidden input; values are HTML-encoded so
                // quotes or angle brackets in names or emails do not break the markup.
                strform1 += "<input type='hidden' name='" + key +
                                    "' value='" + HttpUtility.HtmlEncode(parameters[key]) + "'>";
            }
            // The checksum is added as its own field after the signed parameters and is not part
            // of the dictionary it was computed from.
            strform1 += "<input type='hidden' name='CHECKSUMHASH' value='" + checkSum + "'>";
            strform1 += "</tbody>";
            strform1 += "</table>";
            // Inline script submits form f1 as soon as the page loads, which is why the page warns
            // against refreshing.
            strform1 += "<script type='text/javascript'>";
            strform1 += "document.f1.submit();";
            strform1 += "</script>";
            strform1 += "</form>";
            strform1 += "</body>";
            strform1 += "</html>";
            return strform1;
        }

        /// <summary>
        /// Emits a bare form plus a script rather than a full HTML page; the Hashtable gives no
        /// field order, which is harmless because posted fields are read by name.
        /// </summary>
        private string PreparePOSTForm(string url, Hashtable data)      // post form
        {
            //Set up the Form
            string formID = "PostForm";
            // Form id and name both use formID so the script can reach it as document.PostForm.
            StringBuilder strForm = new StringBuilder();
            strForm.Append("<form id=\"" + formID + "\" name=\"" +
                           formID + "\" action=\"" + url +
                           "\" method=\"POST\">");

            // Each Hashtable entry becomes a hidden input whose value is HTML-encoded.
            foreach (DictionaryEntry key in data)//POST form is prepared by looping through the hashtable
            {
                strForm.Append("<input type=\"hidden\" name=\"" + key.Key +
                               "\" value=\"" + HttpUtility.HtmlEncode(key.Value) + "\">");
            }
            strForm.Append("</form>");
            // The script is appended after the closing form tag so the form exists in the document
            // when the script runs.
            StringBuilder strFormValidatingScript = new StringBuilder();
            strFormValidatingScript.Append("<script language='javascript'>");
            strFormValidatingScript.Append("var v" + formID + " = document." +
                                           formID + ";");
            strFormValidatingScript.Append("v" + formID + ".submit();");
            strFormValidatingScript.Append("</script>");
            // Markup and script are concatenated into one string that the caller returns as the
            // response content.
            return (strForm.ToString() + strFormValidatingScript.ToString());
        }

    }
}
