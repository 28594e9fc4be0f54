/*
 * Serves the admission form's AJAX lookups and a few page actions of the HomeController partial
 * class. Most actions run a fixed or lightly parameterised SQL query through dbu.executeQuery,
 * walk the first table of the returned DataSet and concatenate HTML option, label or checkbox
 * fragments, which go back as plain Content for the client to insert. When the DataSet is null or
 * empty, only the placeholder option, if any, comes back. Some lookups pre-select a row by
 * matching a Session value. String inputs pass through EscapeSqlLiteral, and comma-separated id
 * lists pass through ToSqlIdList before being spliced into SQL, while generateotp, failurepayment
 * and thankyou read and write Session keys shared with other actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Data;
using bratalix.Models;
using paytm;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {
        /// <summary>
        /// Handles a failed payment post-back. It reads the posted status, resets the session
        /// student's feepayment, orderInfo and transactionNo to '0', and saves the status text into
        /// vpcmessage. If the update returns a null DataSet or anything throws, the problem is
        /// written with errorlog, mailed through mail_common, and the mail result is recorded with
        /// insert_sms_mail_result. The view always receives the status string, which is empty when
        /// the form had no status field.
        /// </summary>
        public ActionResult failurepayment()
        {
            string status = "";
            string mailto = "";
            string mailstatus = "";
            // Sender name, sender address and recipient used only by the error mails in this
            // action.
            string fmail = "OBLENIX";
            string fromemail1 = "enrollments@university.example";
            string cc = "";

            string cc1 = "";
            string bcc = "";
            string fromstudent = "developer@vendor.example";
            try
            {
                // A missing field leaves status empty, so vpcmessage is then written as an empty
                // string.
                if (Request.Form["status"] != null)
                {
                    status = Request.Form["status"].ToString();
                }

                // Convert.ToInt32 on a null Session value yields 0, so with no session the update
                // targets studid 0. A non-numeric session value throws and lands in the catch.
                // Single quotes in the status text are doubled by EscapeSqlLiteral.
                string qry3 = "update student_online set  feepayment='0',orderInfo='0',transactionNo='0',vpcmessage='" + EscapeSqlLiteral(status) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "'";
                DataSet ds = dbu.executeQuery(qry3);
                // A null DataSet is the only failure signal checked here. The mail passes the same
                // text as the body and as the fifth mail_common argument.
                if (ds == null)
                {
                    errorlog("ds error failurepayment", "failurepayment", "payment", Convert.ToInt32(Session["student_id"]));
                    string message1 = "ds error failurepayment";
                    cc = "ds error failurepayment";
                    mailstatus = mail_common(fmail, fromemail1, message1, fromstudent, cc, "");
                    insert_sms_mail_result(0, 1, mailstatus, Convert.ToInt32(Session["student_id"]).ToString(), Convert.ToString(Session["phone"]), "Thankyoumail");
                }
            }
            catch (Exception exe)
            {
                // The full exception text, including the stack trace, goes both to the error log
                // and to the mail body.
                errorlog(exe.ToString(), "failurepayment", "payment", Convert.ToInt32(Session["student_id"]));
                string message1 = exe.ToString();
                cc1 = "payment try catch error";
                mailstatus = mail_common(fmail, fromemail1, message1, fromstudent, cc1, "");
                insert_sms_mail_result(0, 1, mailstatus, Convert.ToInt32(Session["student_id"]).ToString(), Convert.ToString(Session["phone"]), "Thankyoumail");
            }
            // Cast to object so MVC uses status as the model; View(string) would instead treat the
            // string as a view name.
            return View((object)status);
        }

        /// <summary>
        /// Returns one option per exam city, using the city name as both value and text, after a
        /// placeholder with value 0. There is no Session pre-selection and no ORDER BY, so the
        /// order follows the database.
        /// </summary>
        public ActionResult bindexamcity()
        {
            string result = "";
            string qry3 = "select examcityname from STBL_EXAMCITY_2019";
            DataSet ds = dbu.executeQuery(qry3);
            result += "<option Value='0'>Select City *</option> ";
            // Guard used by every lookup here: a null DataSet or zero rows skips the loop, leaving
            // only whatever placeholder was already appended.
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    result += "<option Value='" + ds.Tables[0].Rows[i]["examcityname"].ToString() + "' >" + ds.Tables[0].Rows[i]["examcityname"].ToString() + "</option> ";
                }
            }
            return Content(result);
        }


        /// <summary>
        /// Builds options for the active coaching institutes, sorted by name, where each option's
        /// value is the institute name itself. If Session["coachinginstitute"] holds a string
        /// exactly equal (case-sensitive ==) to a row's name, that option gets the selected
        /// attribute, so a returning applicant sees the earlier choice.
        /// </summary>
        public ActionResult bindcoaching()
        {
            string result = "";
            string qry3 = "select name as coachinginstitute from stbl_coaching_2019 where status=1  order by coachinginstitute";
            DataSet ds = dbu.executeQuery(qry3);
            result += "<option Value='0'> Select Coaching Institute * </option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // The Session check runs once per row; with no stored value, every row takes
                    // the plain branch.
                    if (Session["coachinginstitute"] != null)
                    {
                        string selected = Convert.ToString(Session["coachinginstitute"]);
                        if (selected == ds.Tables[0].Rows[i]["coachinginstitute"].ToString())
                        {
                            result += "<option  Value='" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "' selected>" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "</option> ";
                        }
                        else
                        {
                            result += "<option Value='" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "' >" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "</option> ";
                        }
                    }
                    else
                    {
                        result += "<option Value='" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "' >" + ds.Tables[0].Rows[i]["coachinginstitute"].ToString() + "</option> ";
                    }
                }
            }
            return Content(result);
        }
        /// <summary>
        /// Lists active enquiry sources as options whose value is enqsrcid and whose text is the
        /// name. Pre-selection compares Session["sourse"] with the name column, not the id, so the
        /// session must hold the source name for a match.
        /// </summary>
        public ActionResult bindenquirysource()
        {
            string result = "";
            string qry3 = "select enqsrcid,enquirysource from STBL_ENQUIRYSOURCE where status=1";
            DataSet ds = dbu.executeQuery(qry3);
            result += "<option Value='0'> Select Source *</option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (Session["sourse"] != null)
                    {
                        string selected = Convert.ToString(Session["sourse"]);
                        if (selected == ds.Tables[0].Rows[i]["enquirysource"].ToString())
                        {
                            result += "<option  Value='" + ds.Tables[0].Rows[i]["enqsrcid"].ToString() + "' selected>" + ds.Tables[0].Rows[i]["enquirysource"].ToString() + "</option> ";
                        }
                        else
                        {
                            result += "<option Value='" + ds.Tables[0].Rows[i]["enqsrcid"].ToString() + "' >" + ds.Tables[0].Rows[i]["enquirysource"].ToString() + "</option> ";
                        }
                    }
                    else
                    {
                        result += "<option Value='" + ds.Tables[0].Rows[i]["enqsrcid"].ToString() + "' >" + ds.Tables[0].Rows[i]["enquirysource"].ToString() + "</option> ";
                    }
                }
            }
            return Content(result);
        }

        /// <summary>
        /// Lists states for country code 111, the same code bindnricountry uses for the "indian"
        /// choice, sorted by name. The placeholder carries the selected attribute, so it shows
        /// until the user picks a state.
        /// </summary>
        public ActionResult bindstate()
        {
            string result = "";
            string qry3 = "select STID, STATENAME from STBL_STATE where Countrycode = 111 and status=1  order by STATENAME asc";
            DataSet ds = dbu.executeQuery(qry3);
            result += "<option Value='0' selected >Select State</option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    result += "<option Value='" + ds.Tables[0].Rows[i]["STID"].ToString() + "' >" + ds.Tables[0].Rows[i]["STATENAME"].ToString() + "</option> ";
                }
            }
            return Content(result);
        }
        /// <summary>
        /// Builds one checkbox per active course stream of course c_id, each named chkpgm, with
        /// cs_id as the value and cs_name as the label. By default the query keeps streams whose
        /// SessionYear contains 2021, excludes cs_id 321 and orders by School. Passing SessionYears
        /// "2022" switches to the 2022 filter, without that exclusion or ordering. Any other
        /// SessionYears value, including null, gets the 2021 query.
        /// </summary>
        public ActionResult bindprogram(string c_id, string SessionYears)
        {
            string result = "";
            string qry2 = "select * from STBL_COURSESTREAM where  C_ID ='" + EscapeSqlLiteral(c_id) + "' and SessionYear like '%2021%' and STATUS=1 and cs_id<>321 order by School asc";
            if (SessionYears == "2022")
            {
                qry2 = "select * from STBL_COURSESTREAM where SessionYear like '%2022%' and  C_ID ='" + EscapeSqlLiteral(c_id) + "' and STATUS=1";
            }
            DataSet ds = dbu.executeQuery(qry2);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (i == 0)
                    {
                        result += "<label style='padding:5px 0px;'><input class='single-checkbox' value='" + ds.Tables[0].Rows[i]["cs_id"].ToString() + "' type='checkbox' name='chkpgm'/>" + ds.Tables[0].Rows[i]["cs_name"].ToString() + "</label><br/>";
                    }
                    else
                    {
                        result += "<label style='padding:5px 0px;'><input class='single-checkbox' value='" + ds.Tables[0].Rows[i]["cs_id"].ToString() + "' type='checkbox' name='chkpgm'/>" + ds.Tables[0].Rows[i]["cs_name"].ToString() + "</label><br/>";
                    }
                }
            }
            return Content(result);
        }
        /// <summary>
        /// Returns one label per distinct active sub-stream name for the streams listed in CS_ID, a
        /// comma-separated id string such as "12,15". ToSqlIdList reduces it to integers, so
        /// "12,abc" queries only stream 12, and an empty or null input queries IN (0). No
        /// placeholder is added, so no match yields an empty response.
        /// </summary>
        public ActionResult bindsubSpeicallisation(string CS_ID)
        {
            String result = "";
            String qry2 = @"select distinct CSUBS_NAME from STBL_COURSESUBSTREAM 
	WHERE status=CAST(1 AS BIT) and CS_ID in(" + ToSqlIdList(CS_ID) + ")";
            DataSet ds = dbu.executeQuery(qry2);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (i == 0)
                    {
                        result = result + "<label style='padding:5px 0px;'>" + ds.Tables[0].Rows[i]["CSUBS_NAME"].ToString() + "</label><br/>";
                    }
                    else
                    {
                        result = result + "<label style='padding:5px 0px;'>" + ds.Tables[0].Rows[i]["CSUBS_NAME"].ToString() + "</label><br/>";
                    }
                }
            }
            return Content(result);
          
        }

        /// <summary>
        /// Same shape as bindsubSpeicallisation, but reads distinct CM_NAME values from the minor
        /// table for the listed stream ids.
        /// </summary>
        public ActionResult bindMinors(string CS_ID)
        {
            string result = "";
            string qry2 = @"select distinct CM_NAME from STBL_COURSEMINOR 
	WHERE status=CAST(1 AS BIT) and CS_ID in(" + ToSqlIdList(CS_ID) + ")";
            DataSet ds = dbu.executeQuery(qry2);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (i == 0)
                    {
                        result = result + "<label style='padding:5px 0px;'>" + ds.Tables[0].Rows[i]["CM_NAME"].ToString() + "</label><br/>";
                    }
                    else
                    {
                        result = result + "<label style='padding:5px 0px;'>" + ds.Tables[0].Rows[i]["CM_NAME"].ToString() + "</label><br/>";
                    }
                }
            }
            return Content(result);
        }

        /// <summary>
        /// Edit-form variant of bindprogram. It has no SessionYear filter, and it renders the first
        /// returned row (i == 0) checked and the rest unchecked. The query has no ORDER BY, so the
        /// database's row order decides which stream comes first.
        /// </summary>
        public ActionResult bindprogramedit(string c_id)
        {
            string result = "";
            string qry2 = "select * from STBL_COURSESTREAM where C_ID ='" + EscapeSqlLiteral(c_id) + "' and STATUS=1";
            DataSet ds = dbu.executeQuery(qry2);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (i == 0)
                    {
                        result += "<label style='padding:5px 0px;'><input class='single-checkbox' value='" + ds.Tables[0].Rows[i]["cs_id"].ToString() + "' type='checkbox' name='chkpgm' checked/>" + ds.Tables[0].Rows[i]["cs_name"].ToString() + "</label><br/>";
                    }
                    else
                    {
                        result += "<label style='padding:5px 0px;'><input class='single-checkbox' value='" + ds.Tables[0].Rows[i]["cs_id"].ToString() + "' type='checkbox' name='chkpgm'/>" + ds.Tables[0].Rows[i]["cs_name"].ToString() + "</label><br/>";
                    }
                }
            }
            return Content(result);
        }

        /// <summary>
        /// Lists the cities of the given state id, sorted by name, with city_id as the option
        /// value. EscapeSqlLiteral turns a null stateid into an empty string, so the query then
        /// runs with STID=''.
        /// </summary>
        public ActionResult bindcity(string stateid)
        {
            string result = "";
            string qry3 = "select city_id,cityname from  STBL_CITY where STID='" + EscapeSqlLiteral(stateid) + "' order by cityname asc";
            DataSet ds = dbu.executeQuery(qry3);
            result += "<option Value='0' selected >Select City</option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    result += "<option Value='" + ds.Tables[0].Rows[i]["city_id"].ToString() + "' >" + ds.Tables[0].Rows[i]["cityname"].ToString() + "</option> ";
                }
            }
            return Content(result);
        }

        /// <summary>
        /// Builds the course dropdown for a course type. The default query keeps SessionYear
        /// containing 2021, excludes c_id 21 and is unordered. SessionYears "2022" switches to the
        /// 2022 rows ordered by DISPLAYORDER. Pre-selection compares Session["course"] with c_name,
        /// while the option value is c_id.
        /// </summary>
        public ActionResult bindcourse(string type, string SessionYears)
        {
            string result = "";
            string qry4= "select c_id,c_name from STBL_COURSE where SessionYear like '%2021%' and coursetype='" + EscapeSqlLiteral(type) + "' and c_id<>21 and  status=1";
            if (SessionYears == "2022")
            {
                qry4 = "select c_id,c_name from STBL_COURSE where SessionYear like '%2022%' and coursetype='" + EscapeSqlLiteral(type) + "' and  status=1 Order by DISPLAYORDER";
            }
            DataSet ds = dbu.executeQuery(qry4);
            result += "<option Value='0'>Select Course*</option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (Session["course"] != null)
                    {
                        string selected = Convert.ToString(Session["course"]);
                        if (selected == ds.Tables[0].Rows[i]["c_name"].ToString())
                        {
                            result += "<option Value='" + ds.Tables[0].Rows[i]["c_id"].ToString() + "' selected>" + ds.Tables[0].Rows[i]["c_name"].ToString() + "</option> ";
                        }
                        else
                        {
                            result += "<option Value='" + ds.Tables[0].Rows[i]["c_id"].ToString() + "'>" + ds.Tables[0].Rows[i]["c_name"].ToString() + "</option> ";
                        }
                    }
                    else
                    {
                        result += "<option Value='" + ds.Tables[0].Rows[i]["c_id"].ToString() + "' >" + ds.Tables[0].Rows[i]["c_name"].ToString() + "</option> ";
                    }
                }
            }
            return Content(result);
        }
        /// <summary>
        /// Lists all active countries after a selected placeholder. Unlike bindnricountry, it does
        /// not split on country code 111 and has no ordering.
        /// </summary>
        public ActionResult bindnricountrystudy()
        {
            DataSet ds = new DataSet();
            string html = "";
            string strsql = "";
            strsql = "select Countrycode,countryname from country where  status=1";
            ds = dbu.executeQuery(strsql);
            html += "<option Value='0' selected >Select Country Studied *</option> ";
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    html += "<option Value='" + ds.Tables[0].Rows[i]["Countrycode"].ToString() + "' >" + ds.Tables[0].Rows[i]["countryname"].ToString() + "</option> ";
                }
            }
            return Content(html);
        }
        /// <summary>
        /// Type "indian" yields only the country-111 option, with no placeholder, so it is the
        /// single choice. Type "nri" yields every other active country, sorted by name, after a
        /// selected placeholder. Any other type, including null, returns an empty string without
        /// querying.
        /// </summary>
        public ActionResult bindnricountry(string type)
        {
            DataSet ds = new DataSet();
            String html = "";
            string strsql = "";
            if (type == "indian")
            {
                strsql = "select Countrycode,countryname from country where Countrycode=111 and status=1";
                ds = dbu.executeQuery(strsql);
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        html += "<option Value='" + ds.Tables[0].Rows[i]["Countrycode"].ToString() + "' >" + ds.Tables[0].Rows[i]["countryname"].ToString() + "</option> ";
                    }
                }
            }
            else if (type == "nri")
            {
                strsql = "select Countrycode,countryname from country where Countrycode!=111 and status=1 order by countryname";
                ds = dbu.executeQuery(strsql);
                html += "<option Value='0' selected >Select Country*</option> ";
                if (ds != null && ds.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                    {
                        html += "<option Value='" + ds.Tables[0].Rows[i]["Countrycode"].ToString() + "' >" + ds.Tables[0].Rows[i]["countryname"].ToString() + "</option> ";
                    }
                }
            }
            return Content(html);
        }
        /// <summary>
        /// Builds the school-country list. Only when nritype is "nri" and type is not "indian" does
        /// it list every active country, including code 111, between a leading placeholder and a
        /// trailing option with value Other. Every other combination, for example type "indian"
        /// with nritype "nri", or both null, falls back to the single country-111 option with no
        /// placeholder.
        /// </summary>
        public ActionResult bindallcountry(string type, string nritype)
        {
            DataSet ds = new DataSet();
            String sumhtmlval = "";
            string strsql = "";
            if (type == "indian" && nritype != "nri")
            {
                strsql = "select Countrycode,countryname from country where Countrycode=111 and status=1";
            }
            else if (nritype == "nri" && type != "indian")
            {
                strsql = "select Countrycode,countryname from country where status=1";
            }
            else
            {
                strsql = "select Countrycode,countryname from country where Countrycode=111 and status=1";
            }
            ds = dbu.executeQuery(strsql);
            // The placeholder and Other are appended only inside this row check, so an empty
            // result returns an empty string even on the nri path.
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                if (nritype == "nri" && type != "indian")
                {
                    sumhtmlval += "<option Value='0' >Select School Country*</option> ";
                }
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    sumhtmlval += "<option Value='" + ds.Tables[0].Rows[i]["Countrycode"].ToString() + "' >" + ds.Tables[0].Rows[i]["countryname"].ToString() + "</option> ";
                }
                if (nritype == "nri" && type != "indian")
                {
                    sumhtmlval += "<option Value='Other' >Other</option> ";
                }
            }
            return Content(sumhtmlval);
        }

        /// <summary>
        /// Returns, as text, the number of student_online rows whose email equals strval, or "0"
        /// when the DataSet is null or empty. Any value above 0 means the address is already
        /// present.
        /// </summary>
        public ActionResult checkdataexistsemail(string strval)
        {
            DataSet ds = new DataSet();
            String totalcheckresults = "0";
            string strsql = "select * from student_online where email = '" + EscapeSqlLiteral(strval) + "'";
            ds = dbu.executeQuery(strsql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                totalcheckresults = ds.Tables[0].Rows.Count.ToString();
            }
            return Content(totalcheckresults);
        }
        /// <summary>
        /// Same count for the mobile column. The value is compared exactly as passed, so the same
        /// number written with spaces or a prefix does not match.
        /// </summary>
        public ActionResult checkdataexistsmobile(string strval)
        {
            DataSet ds = new DataSet();
            String totalcheckresults = "0";
            string strsql = "select * from student_online where mobile='" + EscapeSqlLiteral(strval) + "'";
            ds = dbu.executeQuery(strsql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                totalcheckresults = ds.Tables[0].Rows.Count.ToString();
            }
            return Content(totalcheckresults);
        }
        /// <summary>
        /// For type "no", lists the 17 years from one to seventeen years before now, newest first;
        /// each option's text is the year, while its value is the full DateTime.ToString() of that
        /// date. Type "yes" gives a fixed, selected 2021 option. Anything else gives only the
        /// placeholder.
        /// </summary>
        public ActionResult bindyear(string type)
        {
            string sumhtmlval = "";
            if (type == "no")
            {
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                // The loop runs i = 1..17, so if the current year is Y, the texts run from Y-1
                // down to Y-17.
                for (int i = 1; i < 18; i++)
                {
                    sumhtmlval += "<option Value='" + DateTime.Now.AddYears(-i).ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
                }
            }
            else if (type == "yes")
            {
                sumhtmlval += "<option Value='0'>Select Year *</option> ";
                sumhtmlval += "<option Value='2021' selected >2021</option> ";
            }
            else
            {
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
            }
            return Content(sumhtmlval);
        }

        /// <summary>
        /// Builds a year dropdown whose range depends on type and minyear. The range is anchored on
        /// the fixed year 2022 through count = 2022 - minyear rather than on the clock, except in
        /// the "tenth" fallback, which counts back from DateTime.Now. For example, minyear 2019
        /// gives count 3.
        /// </summary>
        public ActionResult bindyearnew(string type, int minyear)
        {
            string sumhtmlval = "";
            int count = 2022 - minyear;
            // Two minyear values use hard-coded lists, both newest first: 2020 gives the years
            // 2020 down to 2011, and 2016 gives 2020 down to 1984.
            if (type == "tenth")
            {
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                if (minyear == 2020)
                {
                    sumhtmlval += "<option value = '2020' >2020 </option>";
                    sumhtmlval += "<option value = '2019' >2019 </option>";
                    sumhtmlval += "<option value = '2018' >2018 </option>";
                    sumhtmlval += "<option value = '2017' >2017 </option>";
                    sumhtmlval += "<option value = '2016' >2016 </option>";
                    sumhtmlval += "<option value = '2015' >2015 </option>";
                    sumhtmlval += "<option value = '2014' >2014 </option>";
                    sumhtmlval += "<option value = '2013' >2013 </option>";
                    sumhtmlval += "<option value = '2012' >2012 </option>";
                    sumhtmlval += "<option value = '2011' >2011 </option>";
                }
                else if(minyear==2016)
                {
                    sumhtmlval += "<option value = '2020' >2020 </option>";
                    sumhtmlval += "<option value = '2019' >2019 </option>";
                    sumhtmlval += "<option value = '2018' >2018 </option>";
                    sumhtmlval += "<option value = '2017' >2017 </option>";
                    sumhtmlval += "<option value = '2016' >2016 </option>";
                    sumhtmlval += "<option value = '2015' >2015 </option>";
                    sumhtmlval += "<option value = '2014' >2014 </option>";
                    sumhtmlval += "<option value = '2013' >2013 </option>";
                    sumhtmlval += "<option value = '2012' >2012 </option>";
                    sumhtmlval += "<option value = '2011' >2011 </option>";
                    sumhtmlval += "<option value = '2010' >2010 </option>";
                    sumhtmlval += "<option value = '2009' >2009 </option>";
                    sumhtmlval += "<option value = '2008' >2008 </option>";
                    sumhtmlval += "<option value = '2007' >2007 </option>";
                    sumhtmlval += "<option value = '2006' >2006 </option>";
                    sumhtmlval += "<option value = '2005' >2005 </option>";
                    sumhtmlval += "<option value = '2004' >2004 </option>";
                    sumhtmlval += "<option value = '2003' >2003 </option>";
                    sumhtmlval += "<option value = '2002' >2002 </option>";
                    sumhtmlval += "<option value = '2001' >2001 </option>";
                    sumhtmlval += "<option value = '2000' >2000 </option>";
                    sumhtmlval += "<option value = '1999' >1999 </option>";
                    sumhtmlval += "<option value = '1998' >1998 </option>";
                    sumhtmlval += "<option value = '1997' >1997 </option>";
                    sumhtmlval += "<option value = '1996' >1996 </option>";
                    sumhtmlval += "<option value = '1995' >1995 </option>";
                    sumhtmlval += "<option value = '1994' >1994 </option>";
                    sumhtmlval += "<option value = '1993' >1993 </option>";
                    sumhtmlval += "<option value = '1992' >1992 </option>";
                    sumhtmlval += "<option value = '1991' >1991 </option>";
                    sumhtmlval += "<option value = '1990' >1990 </option>";
                    sumhtmlval += "<option value = '1989' >1989 </option>";
                    sumhtmlval += "<option value = '1988' >1988 </option>";
                    sumhtmlval += "<option value = '1987' >1987 </option>";
                    sumhtmlval += "<option value = '1986' >1986 </option>";
                    sumhtmlval += "<option value = '1985' >1985 </option>";
                    sumhtmlval += "<option value = '1984' >1984 </option>";
                }
                else
                {
                    // Other minyear values count back from the current year with i = count..29.
                    // For minyear 2018 (count 4) and current year Y, this lists Y-4 down to Y-29,
                    // 26 options. A minyear of 1992 or earlier makes count 30 or more, so no year
                    // is listed. A minyear after 2022 makes count negative, so years after the
                    // current one appear first.
                    for (int i = count; i < 30; i++)
                    {
                        sumhtmlval += "<option Value='" + DateTime.Now.AddYears(-i).Year.ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
                    }
                }
            }
            else if (type == "no")
            {
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                // Ascending from minyear for count years, that is, minyear through 2021: minyear
                // 2019 gives 2019, 2020, 2021. A minyear of 2022 or later gives count <= 0, and
                // only the placeholder remains.
                for (int i = 0; i < count; i++)
                {
                    sumhtmlval += "<option Value='" + (minyear + i) + "' >" + (minyear + i) + "</option> ";
                }
            }
            else if (type == "noapplyingug")
            {
                // The "noapplyingug" and "nopg" branches build exactly the same ascending list as
                // "no".
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < count; i++)
                {
                    sumhtmlval += "<option Value='" + (minyear + i) + "' >" + (minyear + i) + "</option> ";
                }
            }
            else if (type == "noapplyingpg")
            {
                // Shortens the range for "noapplyingpg". A count of 3 or less becomes 1, so only
                // minyear is listed; otherwise two years are dropped, so minyear 2015 gives count
                // 7, then 5, and the years 2015 to 2019. Because of the <= 3 test, even a negative
                // count becomes 1, so minyear itself is always offered.
                if (count <= 3)
                {
                    count = 1;
                }
                else
                {
                    count = count - 2;
                }
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < count; i++)
                {
                    sumhtmlval += "<option Value='" + (minyear + i) + "' >" + (minyear + i) + "</option> ";
                }
            }
            else if (type == "nopg")
            {
                sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
                for (int i = 0; i < count; i++)
                {
                    sumhtmlval += "<option Value='" + (minyear + i) + "' >" + (minyear + i) + "</option> ";
                }
            }
            else if (type == "yes")
            {
                sumhtmlval += "<option Value='0'>Select Year *</option> ";
                sumhtmlval += "<option Value='2022' selected >2022</option> ";
            }
            else
            {
                sumhtmlval += "<option Value='0' selected >Select Year ss *</option> ";
            }
            return Content(sumhtmlval);
        }

        public ActionResult bindyear10()
        {
            string sumhtmlval = "";
            sumhtmlval += "<option Value='0' selected >Select Year *</option> ";
            for (int i = 2; i < 20; i++)
            {
                sumhtmlval += "<option Value='" + DateTime.Now.AddYears(-i).Year.ToString() + "' >" + DateTime.Now.AddYears(-i).Year.ToString() + "</option> ";
            }
            return Content(sumhtmlval);
        }
        /// <summary>
        /// Creates a four-digit OTP and tries to deliver it by SMS, through an HTTP GET to a bulk
        /// SMS endpoint, and by email through mail_common. It keeps the code in Session["userotp"]
        /// for a later comparison. The JSON result is a string split by "###": after a send the
        /// part following it is empty, and on failure it is "0". Each attempt is also logged to
        /// tb_1001_sms_otp with the message, code, phone and gateway response.
        /// </summary>
        [HttpPost]
        public JsonResult generateotp(string phone, string emailTo)
        {
            bool emailsend = false;
            string result;
            try
            {
                string smsresponse = "";
                int randomNumber;
                // Four cryptographic random bytes are read as an unsigned 32-bit value, reduced
                // modulo 8999 and offset by 1000. This gives codes from 1000 to 9998, always four
                // digits.
                using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
                {
                    byte[] randomBytes = new byte[4];
                    random.GetBytes(randomBytes);
                    randomNumber = 1000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 8999);
                }
                string otpnumber = randomNumber.ToString();
                // The same text is sent by SMS, emailed and logged, so it carries the code in
                // clear in all three places.
                string smsstrotp = "Thank you for showing interest in OBLENIX Dehradun. Your one time password (OTP) to receive ongoing program related information from OBLENIX Dehradun is " + otpnumber + ", Team OBLENIX";
                // The phone and the message are URL-encoded so spaces, commas and a leading plus
                // sign survive in the query string.
                string url = "http://bulkpush.mytoday.com/BulkSms/SingleMsgApi?feedid=YOUR_FEED_ID&" + "username=YOUR_USERNAME&password=YOUR_PASSWORD&To=" + HttpUtility.UrlEncode(phone) + "&Text=" + HttpUtility.UrlEncode(smsstrotp) + "&time=&senderid=UPESEN";
                try
                {
                    // Any network or HTTP failure (GetResponse throws a WebException on error
                    // status codes) is caught below. It is turned into a response string starting
                    // with <ERROR>, which is how the later branch detects that the SMS failed.
                    HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(url);
                    oRequest.Method = "GET";
                    HttpWebResponse oResponse = (HttpWebResponse)oRequest.GetResponse();
                    using (StreamReader sr = new StreamReader(oResponse.GetResponseStream()))
                    {
                        smsresponse = sr.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    smsresponse = "<ERROR>" + e.ToString();
                }
                // Email failures are swallowed here. emailsend becomes true only when mail_common
                // returns exactly "Mail Sent".
                try
                {
                    string frommailotp = "OBLENIX";
                    string fromemailotp = "enrollments@university.example";
                    string fromemailsubjectotp = "OBLENIX | Application Form OTP";
                    string cc1 = "";
                    string emailcontentotp = smsstrotp;
                    string sendemailotp = mail_common(frommailotp, fromemailotp, emailcontentotp, emailTo, fromemailsubjectotp, cc1);
                    emailsend = sendemailotp == "Mail Sent";
                }
                catch (Exception)
                {
                }
                // If the SMS went out, the OTP is stored whatever happened to the email. If the
                // SMS failed but the email was sent, the OTP is stored with the same user message.
                // If both failed, Session["userotp"] is cleared to an empty string, the failure is
                // logged and an alert mail is sent. A gateway response body that itself contains
                // <ERROR> is also handled as a failed SMS.
                if (smsresponse.Contains("<ERROR>"))
                {
                    if (emailsend)
                    {
                        Session["userotp"] = otpnumber;
                        result = "Enter OTP sent to your mobile number or Email ID###";
                    }
                    else
                    {
                        Session["userotp"] = "";
                        result = "otp not send###0";
                        errorlog(result, "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                        string fmail = "OBLENIX";
                        string fromemail1 = "enrollments@university.example";
                        string cc1 = "error otp";
                        string message2 = "support@vendor.example";
                        string fromstudent1 = "developer@vendor.example";
                        string sendemailerrormail = mail_common(fmail, fromemail1, result, fromstudent1, cc1, message2);
                    }
                }
                else
                {
                    Session["userotp"] = otpnumber;
                    result = "Enter OTP sent to your mobile number or Email ID###";
                }
                // Runs after every delivery outcome, including a double failure. smsstrotp and
                // otpnumber are inserted as built, from fixed text and digits with no single
                // quote. The phone goes through EscapeSqlLiteral and the trimmed gateway response
                // through u.SqlFriendly.
                string queryOTPupdatesms = "insert into tb_1001_sms_otp(otp_message,otp,name,email,mobile,response_message,visible,created_on)values" +
                    "('" + smsstrotp + "','" + otpnumber + "','','','" + EscapeSqlLiteral(phone) + "','" + u.SqlFriendly(smsresponse.Trim()) + "',1,getdate())";
                dbu.executeQuery(queryOTPupdatesms);
            }
            catch (Exception exc)
            {
                // An exception anywhere above, including from the insert, returns the failure
                // marker. Session["userotp"] keeps whatever it held at that moment, so a code
                // already stored before the exception stays stored.
                result = "otp not send###0";
                errorlog(exc.ToString(), "smsotp", "smsotp", Convert.ToInt32(Session["student_id"]));
                string fmail = "OBLENIX";
                string fromemail1 = "enrollments@university.example";
                string cc1 = "error otp";
                string message2 = "support@vendor.example";
                string fromstudent1 = "developer@vendor.example";
                string sendemailerrormail = mail_common(fmail, fromemail1, exc.ToString(), fromstudent1, cc1, message2);
            }
            return Json(result, JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Shows the final application page. It looks up the session student's row joined to its
        /// support record. When complete_stage is 4, it refreshes the Session values the other
        /// actions read and puts the encrypted student id into ViewBag.ApplicantPortal. Any other
        /// stage sends the student back to Apply with the encrypted id, and no matching row
        /// redirects to the Login controller's Index.
        /// </summary>
        public ActionResult thankyou(string student_id)
        {
            string qry = "select s.appno,s.fname,sp.complete_stage,s.email,s.mobile,s.courseid,s.Nationality,s.studid from tb_student_application_support sp join student_online s on sp.student_id=s.studid  where s.studid='" + Convert.ToInt32(Session["student_id"]) + "'";
            DataSet fds = dbu.executeQuery(qry);
            if (fds != null && fds.Tables[0].Rows.Count > 0)
            {
                // Convert.ToInt32 throws on a DBNull complete_stage, so a support row without a
                // stage ends in an exception rather than a redirect.
                if (Convert.ToInt32(fds.Tables[0].Rows[0]["complete_stage"]) == 4)
                {
                    Session["stage"] = Convert.ToInt32(fds.Tables[0].Rows[0]["complete_stage"]);
                    Session["email"] = fds.Tables[0].Rows[0]["email"].ToString();
                    Session["phone"] = fds.Tables[0].Rows[0]["mobile"].ToString();
                    Session["courseid"] = fds.Tables[0].Rows[0]["courseid"].ToString();
                    Session["typeofnation"] = fds.Tables[0].Rows[0]["Nationality"].ToString();
                    Session["firstname"] = fds.Tables[0].Rows[0]["fname"].ToString();
                    // The id is stored back as a string; the actions in this class read it through
                    // Convert.ToInt32, which parses it.
                    Session["student_id"] = fds.Tables[0].Rows[0]["studid"].ToString();
                    Session["appno"] = fds.Tables[0].Rows[0]["appno"].ToString();
                    ViewBag.ApplicantPortal = cr.EncryptForQueryString(fds.Tables[0].Rows[0]["studid"].ToString());
                }
                else
                {
                    return RedirectToAction("Apply", new { student_id = cr.EncryptForQueryString(Convert.ToString(Session["student_id"])) });
                }
            }
            else
            {
                return RedirectToAction("Index", "Login", new { id = "s3WSo" }); ;
            }
            return View();
        }

        /// <summary>
        /// Returns the SHA-512 digest of the UTF-8 bytes of text as lowercase hex, two characters
        /// per byte, so the result is always 128 characters long. For example, the byte 10 becomes
        /// "0a". A null text makes Encoding.GetBytes throw ArgumentNullException.
        /// </summary>
        public String Generatehash512(String text)
        {
            Byte[] HashValue;
            Byte[] message = Encoding.UTF8.GetBytes(text);
            SHA512Managed hashstring = new SHA512Managed();
            string hex = "";
            HashValue = hashstring.ComputeHash(message);
            foreach (byte x in HashValue)
            {
                hex += String.Format("{0:x2}", x);
            }
            return hex;
        }
        public ActionResult error(string msg)
        {
            return View();
        }
        public ActionResult termsandconditions() {
        return View();
        }

        /// <summary>
        /// Prepares a value for placement between single quotes in a SQL string by doubling each
        /// single quote, so it's becomes it''s; null becomes an empty string. It changes nothing
        /// else, so the result belongs only inside a quoted literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Turns a comma-separated id string into an integer list for a SQL IN clause. Each part is
        /// trimmed of spaces, then of surrounding single quotes, before int.TryParse, and parts
        /// that fail are dropped, so " 4,'9', x" becomes "4,9". Numbers are re-serialised ("007"
        /// becomes "7") and duplicates are kept. When nothing parses, including for null input, it
        /// returns "0" so the caller's IN (...) is never empty, which would be invalid SQL.
        /// </summary>
        private static string ToSqlIdList(string ids)
        {
            List<string> list = new List<string>();
            if (ids != null)
            {
                foreach (string part in ids.Split(','))
                {
                    int id;
                    if (int.TryParse(part.Trim().Trim('\''), out id))
                    {
                        list.Add(id.ToString());
                    }
                }
            }
            return list.Count > 0 ? string.Join(",", list) : "0";
        }
    }
}
