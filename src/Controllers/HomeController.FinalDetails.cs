/*
 * Handles the final (stage 4) application form post. It saves an uploaded profile photo under
 * profileimages, sends the form's exam cities, category, domicile and address fields to
 * SalesForce, then writes the form to student_online, marks stage 4 complete and redirects to
 * Thankyou. The photo loop runs first and can end the request early on an oversized or wrongly
 * typed file. The SalesForce exchange only records its outcome in SF_Status4 and SF_Flag and never
 * blocks the database update. Session keys student_id, appno, firstname, email and phone are read
 * throughout, and most failure paths send the user back to /apply with the encrypted hdnstudentid.
 */
using System;
using System.Data;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using bratalix.Gutils;
using bratalix.Models;
using System.Web.Script.Serialization;
using System.Dynamic;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
       
        #region Apply Stage4 application form
        /// <summary>
        /// Form fields bind by name to the parameters. typeofnation picks which address becomes
        /// address_permanent1, and hdnstudentid is only used here for lookups and redirect targets,
        /// while the database writes key on Session["student_id"].
        /// </summary>
        [HttpPost]
        public ActionResult Apply(string caste, string domicile, string address1, string address2, string pincode
            , string address3, string cid, string nriaddress, string typeofnation, string hdnstudentid, string examcity1, string examcity2
            , string typeofgender,string address4, string address5,string address6)
        {
            // These two calls are skipped when the hidden field is absent, and their return values
            // are not used here.
            if (hdnstudentid != null)
            {
                getstudentnameqrystring(hdnstudentid);
                getappnoqrystring(hdnstudentid);
            }
            // imgfilename stays empty when no file is uploaded, so uploadimg is then written as an
            // empty string by the update below.
            string applyquery = "";
            string photopath = "";
            string imgfilename = "";
            string ppath = "";
            try
            {
                // The check below is a strict less-than, so a file of exactly 1000000 bytes is
                // rejected as too large.
                int maxfilesize = 1000000; //bytes
                var collection = Request.Files;
                for (int i = 0; i < collection.Count; i++)
                {
                    var file = collection[i];
                    if (file != null && file.ContentLength > 0)
                    {
                        //To save file, use SaveAs method
                        photopath = Path.GetFileName(file.FileName);
                        photopath = photopath.Replace("'", "`");
                        photopath = photopath.Replace(" ", string.Empty);
                        ppath = Server.MapPath("~/profileimages/");
                        string extty = Path.GetExtension(file.FileName);

                        // With ||, a session holding only firstname still takes this branch;
                        // Convert.ToInt32(null) gives 0, so the name becomes "0_abc.jpg". With
                        // appno 1042 and firstname "abc" it is "1042_abc.jpg", keeping the
                        // uploaded extension's case.
                        if (Session["appno"] != null || Session["firstname"] != null)
                        {
                            imgfilename = Convert.ToInt32(Session["appno"]) + "_" + Convert.ToString(Session["firstname"]) + extty;
                        }
                        else
                        {
                            // Ticks-based name is used only when neither appno nor firstname is in
                            // session.
                            imgfilename = "temp_" + DateTime.Now.Ticks + extty;
                        }

                        // Path.Combine with a single argument returns it unchanged, so this is the
                        // mapped path of the chosen file name.
                        var path = Path.Combine(Server.MapPath("~/profileimages/" + imgfilename));
                        if (file.ContentLength < maxfilesize)
                        {
                            // If the profileimages folder does not exist, the file is not saved,
                            // yet imgfilename is still set and later stored in uploadimg.
                            if (Directory.Exists(ppath))
                            {
                                // The comparison is case-sensitive against six spellings, so an
                                // extension such as ".Jpg" or ".gif" goes to the else branch.
                                if (extty == ".png" || extty == ".jpg" || extty == ".jpeg" || extty == ".PNG" || extty == ".JPG" || extty == ".JPEG")
                                {
                                    file.SaveAs(path);
                                }
                                else
                                {
                                    // A rejected extension returns the Apply view directly with a
                                    // TempData flag, rather than redirecting like the size failure
                                    // below.
                                    TempData["uploadphotosize"] = true;
                                    return View();
                                }
                            }
                        }
                        else
                        {
                            // An oversized file sets its own TempData flag and sends the user back
                            // to the form.
                            TempData["uploadphoto"] = true;
                            return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during upload is logged against Session["student_id"], which
                // converts to 0 when absent.
                errorlog(e.ToString(), "insertstage4", "form", Convert.ToInt32(Session["student_id"]));
                return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
            }

            string permanentaddr = "";
            try
            {
                // For "nri", domicile and caste are cleared, so both are sent to SalesForce and
                // saved as empty, and nriaddress becomes the first permanent address line. Any
                // value other than "nri" or "indian" leaves permanentaddr empty.
                if (typeofnation == "nri")
                {
                    domicile = "";
                    caste = "";
                    permanentaddr = nriaddress;
                }
                else if (typeofnation == "indian")
                {
                    permanentaddr = address1;
                }

                // Without student_id in session, the whole SalesForce and database section is
                // skipped and control reaches the final redirect.
                if (Session["student_id"] != null)
                {
                    #region start SalesForce
                    // These ServicePointManager settings are process-wide and must be in place
                    // before the requests below are created.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string SalesForceError = "";
                    // flag stays 0 unless error text is collected or getSalesForceException
                    // reports a count above zero.
                    int flag = 0;

                    string data = "";

                    var SalesForceID = getSalesForceId(Convert.ToString(Session["student_id"]));
                    // appno is refreshed from the session student id. If it comes back null, the
                    // ToString call while building the JSON throws, and the outer catch redirects
                    // to /apply without saving.
                    Session["appno"] = getappnoqrystring(Convert.ToString(Session["student_id"]));

                    #region JsonBody
                    // The JSON body is built by string concatenation. Form text passes through
                    // JavaScriptStringEncode so quotes and backslashes are escaped, while the id,
                    // category name and application number are inserted as returned.
                    data = "{\"data\":{";
                    data += "\"id\":\"" + SalesForceID + "\",";
                    data += "\"Citypreference1\":\"" + HttpUtility.JavaScriptStringEncode(examcity1) + "\",";
                    data += "\"Citypreference2\":\"" + HttpUtility.JavaScriptStringEncode(examcity2) + "\",";
                    data += "\"Category\":\"" + getCategoryName(caste) + "\",";
                    data += "\"Areyoudomicileofuttrakhand\":\"" + HttpUtility.JavaScriptStringEncode(domicile) + "\",";
                    data += "\"Houseno\":\"" + HttpUtility.JavaScriptStringEncode(address1) + "\",";
                    data += "\"Careof\":\"" + HttpUtility.JavaScriptStringEncode(address2) + "\",";
                    data += "\"Address\":\"" + HttpUtility.JavaScriptStringEncode(address3) + "\",";
                    data += "\"Pincode\":\"" + HttpUtility.JavaScriptStringEncode(pincode) + "\",";
                    data += "\"ApplicationNo\":\"" + Session["appno"].ToString() + "\",";
                    data += "\"Company\":\"OBLENIX\"";
                    data += "}}";
                    #endregion

                    try
                    {
                        #region StartToken
                        // First request obtains an access token; the same payload is logged here
                        // alongside phone and email for tracing.
                        var SalesForceReq = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                        SalesForceReq.ContentType = "application/json";
                        SalesForceReq.Method = "POST";
                        using (var dataStream = new StreamWriter(SalesForceReq.GetRequestStream()))
                        {
                            // A null phone or email in session throws a NullReferenceException,
                            // which is not a WebException, so it reaches the outer catch and the
                            // update is not run.
                            logger.write("//// SalesForce-S4-TokenRequest " + Session["phone"].ToString() + "-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + data + "/////");
                            dataStream.Flush();
                            dataStream.Close();
                        }
                        // GetResponse throws WebException for error status codes; that case is
                        // handled by the catch after the token block.
                        var salesForceResp = (HttpWebResponse)SalesForceReq.GetResponse();
                        using (var streamReader = new StreamReader(salesForceResp.GetResponseStream()))
                        {
                            var SalesForceTokenResult = streamReader.ReadToEnd();
                            if ((SalesForceTokenResult != null) && (SalesForceTokenResult != ""))
                            {
                                JavaScriptSerializer SalesForcejss = new JavaScriptSerializer();
                                // For a JSON object, JavaScriptSerializer returns a
                                // Dictionary<string, object>, which is why ContainsKey and the
                                // indexer work through dynamic.
                                dynamic SalesForceToken = SalesForcejss.Deserialize<object>(SalesForceTokenResult);
                                // A missing or empty access_token appends the raw token response
                                // to SalesForceError instead of sending the lead.
                                if (SalesForceToken.ContainsKey("access_token") && !string.IsNullOrEmpty(SalesForceToken["access_token"]))
                                {
                                    try
                                    {
                                        #region starttoken
                                        var forcetoken = "Bearer " + SalesForceToken["access_token"];
                                        SalesForceReq = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep4);
                                        SalesForceReq.Headers.Add("authorization", forcetoken);
                                        SalesForceReq.ContentType = "application/json";
                                        SalesForceReq.Method = "POST";
                                        // StreamWriter writes UTF-8 by default, so this byte count
                                        // matches what is written below, including multibyte
                                        // characters.
                                        SalesForceReq.ContentLength = System.Text.Encoding.UTF8.GetByteCount(data);
                                        SalesForceReq.KeepAlive = false;
                                        using (var dataStream = new StreamWriter(SalesForceReq.GetRequestStream()))
                                        {
                                            dataStream.Write(data);
                                        }

                                        var SalesForceResponse = (HttpWebResponse)SalesForceReq.GetResponse();
                                        using (var responseReader = new StreamReader(SalesForceResponse.GetResponseStream()))
                                        {
                                            var SalesForceResult = responseReader.ReadToEnd();
                                            if ((SalesForceResult != null) && (SalesForceResult != ""))
                                            {
                                                JavaScriptSerializer Salesjs = new JavaScriptSerializer();
                                                dynamic SalesForceLead = Salesjs.Deserialize<object>(SalesForceResult);
                                                // A non-empty id is treated as success and only
                                                // logged, leaving SalesForceError unchanged. A
                                                // response without an id contributes its message
                                                // field.
                                                if (SalesForceLead.ContainsKey("id") && SalesForceLead["id"] != null)
                                                {
                                                    if (!string.IsNullOrEmpty(SalesForceLead["id"]))
                                                    {
                                                        logger.write("//// SalesForce-S1-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + SalesForceID + " /////");
                                                        loggersummary.write("//// SalesForce-S1-" + Session["email"].ToString() + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + SalesForceID + " /////");
                                                    }
                                                }
                                                else
                                                {
                                                    string salesMessage = Convert.ToString(SalesForceLead["message"]);
                                                    SalesForceError += salesMessage;
                                                    logger.write("//// SalesForce-S1:-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + salesMessage + " /////");
                                                }
                                            }
                                            else
                                            {
                                                // A null or empty body appends nothing, so it is not
                                                // recorded as an error and counts as success for
                                                // flag.
                                                SalesForceError += Convert.ToString(SalesForceResult);
                                            }
                                            logger.write("//// SalesForce-S4-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + SalesForceResult);
                                        }
                                        #endregion
                                    }
                                    catch (WebException es)
                                    {
                                        // Error text from the failed lead request is appended, so
                                        // the database record still shows why SalesForce rejected
                                        // it.
                                        var SalesForceStep4Exception = ReadErrorResponse(es);
                                        SalesForceError += SalesForceStep4Exception;
                                        logger.write("//// SalesForce-S4-Request" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + SalesForceStep4Exception + " /////");
                                    }
                                }
                                else
                                {
                                    SalesForceError += SalesForceTokenResult;
                                    logger.write("//// SalesForce-S4-AccessToken :-" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + SalesForceTokenResult + " /////");
                                }
                            }
                        }
                        #endregion
                    }
                    catch (WebException ee)
                    {
                        // Token request failures land here, and no lead request is attempted.
                        var tokenError = ReadErrorResponse(ee);
                        SalesForceError += tokenError;
                        logger.write("//// SalesForce-S4-TokenRequest" + Session["email"].ToString() + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + tokenError + " /////");
                    }
                    #region More
                    // Any collected error text sets flag 1. Otherwise getSalesForceException is
                    // consulted, and a positive count also sets flag 1.
                    if (!string.IsNullOrEmpty(SalesForceError))
                    {
                        flag = 1;
                    }
                    else
                    {
                        int exceptionCheck = getSalesForceException(Convert.ToString(Session["student_id"]));
                        if (exceptionCheck > 0)
                        {
                            flag = 1;
                        }
                    }
                    #endregion

                    #endregion // End SalesForce
                    //update query
                    applyquery = "update student_online set category='" + u.CleanQueryString(caste) + "', domicle='" + u.CleanQueryString(domicile) + "', "
                     + " address_permanent1='" + u.CleanQueryString(permanentaddr) + "',address_permanent2='" + u.CleanQueryString(address2) + "',address_permanent3='" + u.CleanQueryString(address3) + "' "
                     + " ,address_permanent4='" + u.CleanQueryString(address4) + "',address_permanent5='" + u.CleanQueryString(address5) + "',address_permanent6='" + u.CleanQueryString(address6) 
                     + "',Ppincode='" + u.CleanQueryString(pincode) + "',fillstatus='Complete', uploadimg='" + u.CleanQueryString(imgfilename) + "',trdate=getdate(),examcity='" + u.CleanQueryString(examcity1 ?? string.Empty) + "',examcity2='" + u.CleanQueryString(examcity2 ?? string.Empty) + "',"
                 + "SF_Status4='" + u.CleanQueryString(SalesForceError) + "',SF_Flag=" + flag + "  where studid=" + Convert.ToInt32(Session["student_id"]) + " ";

                    // The update stores category, domicile, six address parts, pincode, image
                    // name, exam cities (null becomes empty), the SalesForce error text and flag,
                    // marks fillstatus Complete and stamps trdate. Text goes through
                    // u.CleanQueryString, while flag and studid are numeric.
                    DataSet ds = dbu.executeQuery(applyquery);
                    // A non-null DataSet is taken as success. Null skips the stage update and
                    // falls through to the final redirect back to the form.
                    if (ds != null)
                    {
                        // complete_stage is set to 4 only after the student_online update returned
                        // a result.
                        string updatestage = "update tb_student_application_support set complete_stage='4' where student_id=" + Convert.ToInt32(Session["student_id"]);
                        DataSet ds1 = dbu.executeQuery(updatestage);
                        if (ds1 != null)
                        {
                            // Session stage and status are updated so later requests see the form
                            // as complete. The Thankyou redirect uses the session student id, not
                            // hdnstudentid.
                            Session["stage"] = 4;
                            Session["complate_status"] = "Complete";
                            return RedirectToAction("Thankyou", new { student_id = cr.EncryptForQueryString(Convert.ToInt32(Session["student_id"]).ToString()) });
                        }

                    }

                }
            }
            catch (Exception e)
            {
                // Exceptions from the SalesForce section that are not WebExceptions, or from the
                // database calls, are logged and the user is sent back to the form.
                errorlog(e.ToString(), "insertstage4", "form", Convert.ToInt32(Session["student_id"]));
                return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
            }

            // Reached when student_id is missing from session or either database call returned
            // null.
            return Redirect("/apply?student_id=" + cr.EncryptForQueryString(hdnstudentid));
        }
        #endregion


    }
}
