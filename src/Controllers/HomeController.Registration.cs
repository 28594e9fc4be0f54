/*
 * Handles the first step of registering an applicant. It validates the required fields, assigns
 * the next student id under a lock, writes the applicant row and a stage-1 record, and then issues
 * an application number and password. The student id is the highest existing studid plus one, read
 * and inserted while a lock on the controller type is held. The lock is released after the insert
 * or, on any path that skips that release, in the finally block. The applicant's details are
 * copied into Session and posted as a JSON lead to a token endpoint and a lead endpoint, and the
 * outcome is written back to the row. The applicant then gets an SMS and a mail with their
 * credentials, and the action answers with the JSON string "true", "false" or "init".
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Net;
using bratalix.Gutils;
using System.Web.Script.Serialization;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {



        /// <summary>
        /// Every posted field binds as a string, and fields missing from the form arrive as null.
        /// cid is a comma-separated list of program codes. Bcode is either an encoded agent code or
        /// the literal "Mobileapp". The utm_* and ad fields carry campaign tracking. Failures are
        /// reported through result rather than thrown to the caller.
        /// </summary>
        [HttpPost]
        public ActionResult insertstage1(string firstname, string middlename, string lastname, string dob, string email, string phone, string study, string course, string source, string coachinginstitute, string othercoachingcentre, string courseid, string typeofnation, string country, string state, string indiancity, string nricity, string otp, string applicationmade, string jeescore, string crmleadguid, string crminsertflag, string utm_source, string utm_medium, string utm_campaign, string Bcode, string ProspectID, string typeofgender, string Mcode, string Applying_year,
            string nrischoolcity, string cid, string schoolcountry, string otherschoolcountry, string schoolname, string term, string device, string creative, string loc_physical_ms, string adgroup, string placement, string target, string gclid)
        {

            // A coachinginstitute of "0" is stored as empty. Any other value, including null, is
            // copied as it is into the coaching column and the session.
            string coaching = "";
            if (coachinginstitute != "0")
            {
                coaching = coachinginstitute;
            }

            // result keeps "init" only when the max-id query returns no dataset. The caller can
            // therefore tell that case apart from a validation failure ("false") and from success
            // ("true").
            string result = "init";
            // These slots hold up to three codes split from cid. Unused slots stay empty strings
            // and are stored as '' in the program columns.
            string prgram1 = "";
            string prgram2 = "";
            string prgram3 = "";
            try
            {
                // Middle name, state, cities and the tracking fields are optional. Any listed
                // field that is null or empty makes the request answer "false" before the lock is
                // taken or the database is touched.
                if (string.IsNullOrEmpty(firstname) || string.IsNullOrEmpty(lastname) || string.IsNullOrEmpty(dob) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(course) || string.IsNullOrEmpty(study) || string.IsNullOrEmpty(country) || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(cid))
                {
                    result = "false";
                }
                else
                {
                    // exmcat and nonexmcat stay empty for every typeofnation except "indian". The
                    // "nri" branch only sets them to empty explicitly.
                    string exmcat = "";
                    string nonexmcat = "";
                    // isnull turns MAX over an empty table into 0, so the first applicant ever
                    // gets studid 1.
                    string query = "select isnull(max(studid),0) as id  from student_online";
                    // The lock on the controller's Type object is held from reading the maximum
                    // until the insert runs. This stops two requests in this process from both
                    // reading 1500 and both inserting 1501. It does not coordinate with other
                    // processes or servers.
                    Monitor.Enter(typeof(HomeController));
                    DataSet ds = dbu.executeQuery(query);
                    if (ds != null && ds.Tables.Count > 0)
                    {
                        // An aggregate query returns exactly one row, so Rows[0] exists whenever
                        // the table does.
                        int studid = Convert.ToInt32(ds.Tables[0].Rows[0]["id"].ToString());
                        string cstring = "";
                        // Split keeps empty entries, so "12," counts as two programs whose second
                        // code is empty.
                        string[] programs = cid.Split(',');
                        int count = programs.Length;

                        // Example: cid "12,15" gives prgram1 "12", prgram2 "15" and cstring "<name
                        // of 12>; <name of 15>". A list of four or more codes matches no case,
                        // which leaves every slot and cstring empty.
                        switch (count)
                        {
                            case 1:
                                prgram1 = programs[0];
                                cstring = getprogramname(prgram1);
                                break;
                            case 2:
                                prgram1 = programs[0];
                                prgram2 = programs[1];
                                cstring = getprogramname(prgram1) + "; " + getprogramname(prgram2);
                                break;
                            case 3:
                                prgram1 = programs[0];
                                prgram2 = programs[1];
                                prgram3 = programs[2];
                                cstring = getprogramname(prgram1) + "; " + getprogramname(prgram2) + "; " + getprogramname(prgram3);
                                break;
                        }

                        // An Indian applicant who applied through "exam" is categorised as Exam.
                        // Any other mode becomes Non Exam, and the mode text itself is kept in
                        // nonexmcat.
                        if (typeofnation == "indian")
                        {
                            if (applicationmade == "exam")
                            {
                                exmcat = "Exam";
                                nonexmcat = "";
                            }
                            else
                            {
                                exmcat = "Non Exam";
                                nonexmcat = applicationmade;
                            }
                        }
                        else if (typeofnation == "nri")
                        {
                            exmcat = "";
                            nonexmcat = "";
                        }



                        // The stored flag is "1" only for the exact string "Success". Null, empty
                        // or any other text is stored as "0".
                        if (crminsertflag != "Success")
                        {
                            crminsertflag = "0";
                        }
                        else
                        {
                            crminsertflag = "1";
                        }

                        // bookseller starts as the raw Bcode and is replaced by
                        // DecryptForQueryString's output when Bcode is not the empty string.
                        string bookseller = "";
                        bookseller = Bcode;
                        if (Bcode != "")
                        {
                            bookseller = cr.DecryptForQueryString(bookseller);
                        }

                        String requrl2 = "https://api-in21.leadsquared.com/v2/LeadManagement.svc/Lead.Capture?accessKey=LEADSQUARED_ACCESS_KEY&secretKey=LEADSQUARED_SECRET_KEY";


                        // ServicePointManager settings are process-wide statics. They also govern
                        // the token and lead requests made later in this method and every other
                        // HttpWebRequest in the application.
                        System.Net.ServicePointManager.Expect100Continue = true;
                        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                        var request = (HttpWebRequest)WebRequest.Create(requrl2);
                        request.ContentType = "application/json";
                        request.Method = "POST";

                        // mediumValue is stored in the Datasource column and sent as DataSource.
                        // sourceValue is stored in Lead_Subsource1 and sent as SubSource.
                        string mediumValue = "Online Leads";
                        string sourceValue = "Online Leads";
                        // When a utm_source is present, the medium is always "Online Leads" and
                        // only the sub-source depends on the value. Matching is case-sensitive, so
                        // "Facebook" falls to "unknown" while "facebook" gives "Education/Other
                        // Websites". Tracing "Careers3601" gives "PP".
                        if (utm_source != null && utm_source != "")
                        {
                            switch (utm_source)
                            {
                                case "bing_d":
                                case "bing_s":
                                case "quinstreet":
                                case "adwords_d":
                                case "adwords_s":
                                case "affiliate":
                                case "Careers360":
                                case "Collegedunia.com":
                                case "collegeduniya":
                                case "fb_ctw":
                                case "facebook":
                                case "organic":
                                case "SMS":
                                case "twigz":
                                case "GetMyUni":
                                case "Shiksha":
                                case "microsite-admission":
                                case "website":
                                case "pop-up-leads":
                                case "microsite-programs":
                                case "Organic Search":
                                case "Referral Sites":
                                case "Direct Traffic":
                                case "Social Media":
                                case "Pay per Click Ads":
                                    mediumValue = "Online Leads";
                                    sourceValue = "Education/Other Websites";
                                    break;
                                case "Careers3601":
                                case "collegeduniyaCPA":
                                    mediumValue = "Online Leads";
                                    sourceValue = "PP";
                                    break;
                                default:
                                    mediumValue = "Online Leads";
                                    sourceValue = "unknown";
                                    break;
                            }
                        }
                        else
                        {
                            // Without campaign tracking the lead is treated as a direct
                            // application form, and the sub-source comes from how the applicant
                            // heard of it. For "coaching centre" it is the chosen centre, or the
                            // free-text other centre when "others" was picked (compared
                            // case-insensitively). Otherwise it is the source text itself.
                            mediumValue = "Application Form";
                            sourceValue = "Online Leads";
                            if (source.ToLower().Equals("coaching centre"))
                            {
                                if (coachinginstitute.ToLower() == "others")
                                {
                                    sourceValue = othercoachingcentre;

                                }
                                else
                                {
                                    sourceValue = coachinginstitute;
                                }
                            }
                            else
                            {
                                sourceValue = source;
                            }
                        }

                        // An agent code overrides both branches above. A real code marks the lead
                        // as Bookseller, uses the decoded code as sub-source and overwrites
                        // utm_source, which is stored and sent as Source. "Mobileapp" keeps
                        // utm_source but reports the lead as an application form from the mobile
                        // application.
                        if (Bcode != "" && Bcode != null && Bcode != "Mobileapp")
                        {
                            mediumValue = "Bookseller";
                            sourceValue = bookseller;
                            utm_source = "Bookseller";
                        }
                        else if (Bcode == "Mobileapp")
                        {
                            mediumValue = "Application Form";
                            sourceValue = "Mobile Application";
                        }

                        // The external id and status start empty with flag 0, so the insert
                        // records a pending state. The update after the lead calls overwrites all
                        // three values.
                        string salesforceid = "";
                        int sf_flag = 0;
                        string sf_status = "";
                        // Example: a current maximum of 1500 yields id2 1501. That value becomes
                        // studid, the session student_id and the key of every later update in this
                        // method.
                        int id2 = studid + 1;

                        // dob must match the pattern exactly, as dash-separated groups of four,
                        // two and two digits. Any other shape makes ParseExact throw before the
                        // insert, so no row is written and the outer catch answers "false".
                        DateTime parseDateTime = DateTime.ParseExact(dob, "yyyy-mm-dd", null);
                        string ip = u.GetIP();
                        // Values are spliced into the statement text. Free-text values pass
                        // through CleanQueryString or EscapeSqlText first, while id2,
                        // crminsertflag, mediumValue, sf_flag and the empty external id go in as
                        // they stand. trdate and addeddate come from the database clock through
                        // getdate(). fillstatus starts as 'Incomplete' and appstatus as 'In
                        // Process'. The trailing SELECT @@IDENTITY makes the batch return a result
                        // set, and that is how ds2 gets a table to test.
                        var insertstudent = "insert into student_online(studid,fname,mname,lname,dob,email,mobile,level,\r\n                                        enquirysourse,coaching,othercoaching,trdate,facebookuser,UpdatedStatus,crminsertflag,\r\n                                        crmleadguid,isopportunitycreated,adminlock,contactflag,nationality,ccountry,cstate,Ccity,\r\n                                        address_current2,courseid,appcat,examcat,score,ip,fillstatus,utm_source,utm_medium,\r\n                                        utm_campaign,Applying_year,appstatus,addeddate,feepayment,bookseller_code,SalesForceID,gender,SF_Status1,SF_Flag,Datasource,Lead_Subsource1,nricity,applicationmade,marketing_code\r\n                                                    ,nrischoolcity,program1,program2,program3,schoolname,schoolcountry,otherschoolcountry\r\n                                                    , term , device, creative , loc_physical_ms, adgroup, placement , target, gclid\r\n                                                    )\r\n                                        values('" + id2 + "','" + u.CleanQueryString(firstname) + "','" + u.CleanQueryString(middlename) + "','"
                            + u.CleanQueryString(lastname) + "','" + EscapeSqlText(dob) + "','" + u.CleanQueryString(email) + "','" + u.CleanQueryString(phone) + "','" + u.CleanQueryString(study) + "','"
                            + u.CleanQueryString(source) + "','" + u.CleanQueryString(coaching) + "','" + u.CleanQueryString(othercoachingcentre) + "'," + "getdate(),0,0,'" + crminsertflag + "','"
                            + EscapeSqlText(crmleadguid) + "',0,0,0,'" + u.CleanQueryString(typeofnation) + "','" + u.CleanQueryString(country) + "','" + u.CleanQueryString(state) + "','"
                            + u.CleanQueryString(indiancity) + "','" + u.CleanQueryString(nricity) + "','" + u.CleanQueryString(courseid) + "','" + u.CleanQueryString(exmcat) + "','"
                            + u.CleanQueryString(nonexmcat) + "','" + u.CleanQueryString(jeescore) + "','" + EscapeSqlText(ip) + "','Incomplete','" + EscapeSqlText(utm_source) + "','" + EscapeSqlText(utm_medium) + "','"
                            + EscapeSqlText(utm_campaign) + "','" + EscapeSqlText(Applying_year) + "','In Process',getdate(),'0','" + EscapeSqlText(bookseller) + "','" + salesforceid + "','"
                            + u.CleanQueryString(typeofgender) + "','" + u.CleanQueryString(sf_status) + "'," + sf_flag + ",'" + mediumValue + "','" + EscapeSqlText(sourceValue) + "','" + EscapeSqlText(nricity) + "','" + EscapeSqlText(applicationmade) + "','"
                            + EscapeSqlText(Mcode) + "','" + u.CleanQueryString(nrischoolcity) + "','" + u.CleanQueryString(prgram1) + "','" + u.CleanQueryString(prgram2) + "','" + u.CleanQueryString(prgram3) + "','"
                            + EscapeSqlText(schoolname) + "','" + EscapeSqlText(schoolcountry) + "','" + EscapeSqlText(otherschoolcountry)
                            + "','" + EscapeSqlText(term)
                            + "','" + EscapeSqlText(device)
                            + "','" + EscapeSqlText(creative)
                            + "','" + EscapeSqlText(loc_physical_ms)
                            + "','" + EscapeSqlText(adgroup)
                            + "','" + EscapeSqlText(placement)
                            + "','" + EscapeSqlText(target)
                            + "','" + EscapeSqlText(gclid)
                            + "');SELECT @@IDENTITY as id";


                        // The insert runs while the lock is still held, so no other request in
                        // this process can read the same maximum in between.
                        DataSet ds2 = dbu.executeQuery(insertstudent);
                        // The lock is released as soon as the insert returns. If the insert
                        // throws, this line is skipped and the finally block releases the lock
                        // instead.
                        Monitor.Exit(typeof(HomeController));
                        if (ds2 != null && ds2.Tables.Count > 0)
                        {
                            // These session entries carry the entered details past this request.
                            // Several sfb_ keys duplicate the plain keys, and Session["sourse"]
                            // uses that spelling as its key.
                            Session["courseid"] = courseid;
                            Session["fname"] = firstname;
                            Session["lname"] = lastname;
                            Session["mname"] = middlename;
                            Session["dob"] = dob;
                            Session["email"] = email;
                            Session["phone"] = phone;
                            Session["course"] = course;
                            Session["sourse"] = source;
                            Session["coachinginstitute"] = coaching;
                            Session["typeofnation"] = typeofnation;
                            // getcoursename turns courseid into a course name here, and the same
                            // lookup is repeated later for the SelectCourse field of the lead
                            // payload.
                            Session["sfb_coursename"] = getcoursename(courseid);
                            Session["sfb_dob"] = dob;
                            Session["sfb_firstname"] = firstname;
                            Session["sfb_middlename"] = middlename;
                            Session["sfb_lastname"] = lastname;
                            Session["sfb_state"] = state;
                            Session["sfb_city"] = indiancity;
                            Session["sfb_country"] = country;
                            Session["sfb_nricity"] = nricity;
                            Session["sfb_nrischoolcity"] = nrischoolcity;
                            Session["sfb_schoolcountry"] = schoolcountry;
                            Session["sfb_otherschoolcountry"] = otherschoolcountry;
                            Session["sfb_schoolname"] = schoolname;
                            Session["SalesForceID"] = salesforceid;
                            Session["typeofgender"] = typeofgender;
                            Session["sfb_gender"] = typeofgender;

                            // Only the three exact study values set studytype: UG gives 1, PG
                            // gives 2 and Integrated gives 3. Any other value leaves whatever
                            // studytype the session already held.
                            if (study == "UG")
                                Session["studytype"] = 1;
                            else if (study == "PG")
                                Session["studytype"] = 2;
                            else if (study == "Integrated")
                                Session["studytype"] = 3;


                            // student_id is the text form of id2. It is quoted in the WHERE
                            // clauses below, where it is compared against studid.
                            string student_id = Convert.ToString(id2);
                            Session["student_id"] = student_id;

                            // Records that the application has completed stage 1. Session["stage"]
                            // is set to 1 only when this insert returns a dataset.
                            string save22 = "insert into tb_student_application_support(student_id,complete_stage)values('" + student_id + "',1)";
                            DataSet ds3 = dbu.executeQuery(save22);
                            if (ds3 != null)
                            {
                                string msg = "";
                                string mesg = "";
                                string mesg1 = "";
                                Session["stage"] = 1;
                                // result becomes "true" here, before the number and password are
                                // issued. If generateappno yields 0, the failure is logged below
                                // but the caller still receives "true".
                                result = "true";
                                int appno = generateappno(student_id, courseid, Applying_year);
                                // A zero appno or an empty password skips everything below,
                                // including the lead calls, the status update and the messages.
                                string password = CreateRandomPassword(6);
                                if (appno != 0 && password != "")
                                {
                                    Session["appno"] = appno;
                                    // The password column receives the output of cr.Encrypt. msg
                                    // carries the plain password for the SMS text.
                                    string passw = cr.Encrypt(password);

                                    msg = "Account verified. Your Application Number is :" + appno + " OBLENIX User name is :" + email + " Password: " + password + ", Team OBLENIX";
                                    string save11 = "update student_online set password='" + passw + "',appno='" + appno + "' where studid='" + student_id + "'";
                                    DataSet ds4 = dbu.executeQuery(save11);
                                    if (ds4 != null)
                                    {

                                        // The lead payload is assembled by hand as {"data":{...}}.
                                        // Form text goes through JavaScriptStringEncode so quotes
                                        // and backslashes cannot end a JSON string early. Values
                                        // from the lookup helpers, cstring and mediumValue are
                                        // inserted without that encoding.
                                        var tokeninput = "{\"data\":{";
                                        tokeninput += "\"FirstName\":\"" + HttpUtility.JavaScriptStringEncode(firstname) + "\",";
                                        tokeninput += "\"MiddleName\":\"" + HttpUtility.JavaScriptStringEncode(middlename) + "\",";
                                        tokeninput += "\"LastName\":\"" + HttpUtility.JavaScriptStringEncode(lastname) + "\",";
                                        tokeninput += "\"DOB\":\"" + HttpUtility.JavaScriptStringEncode(dob) + "\",";
                                        tokeninput += "\"Gender\":\"" + HttpUtility.JavaScriptStringEncode(typeofgender) + "\",";
                                        tokeninput += "\"Email\":\"" + HttpUtility.JavaScriptStringEncode(email) + "\",";
                                        tokeninput += "\"MobilePhone\":\"" + HttpUtility.JavaScriptStringEncode(phone) + "\",";
                                        // Any typeofnation other than "indian" is reported as
                                        // NRI/international. For those applicants State is empty,
                                        // and both city fields use the typed nricity instead of a
                                        // looked-up city name.
                                        tokeninput += "\"ResidentType\":\"" + (typeofnation == "indian" ? "Indian Resident" : "NRI/ International Student") + "\",";
                                        tokeninput += "\"Country\":\"" + getCountryName(country) + "\",";
                                        tokeninput += "\"State\":\"" + (typeofnation == "indian" ? getStateName(state) : "") + "\",";
                                        tokeninput += "\"IndiaCity\":\"" + HttpUtility.JavaScriptStringEncode(typeofnation == "indian" ? getCityName(indiancity) : nricity) + "\",";
                                        tokeninput += "\"City\":\"" + HttpUtility.JavaScriptStringEncode(typeofnation == "indian" ? getCityName(indiancity) : nricity) + "\",";
                                        // Only "UG" maps to Under Graduate. "PG", "Integrated" and
                                        // anything else are sent as Post Graduate.
                                        tokeninput += "\"CourseType\":\"" + (study == "UG" ? "Under Graduate" : "Post Graduate") + "\",";
                                        tokeninput += "\"SelectCourse\":\"" + getcoursename(courseid) + "\",";
                                        tokeninput += "\"Stream\":\"" + "" + "\",";
                                        tokeninput += "\"HDYKUPES\":\"" + HttpUtility.JavaScriptStringEncode(source) + "\",";
                                        tokeninput += "\"SelectCoaching\":\"" + HttpUtility.JavaScriptStringEncode(coachinginstitute == "0" ? "" : coachinginstitute) + "\",";
                                        tokeninput += "\"ModeOfApplication\":\"" + getModeOfApplicationName(applicationmade) + "\",";
                                        // An empty score is sent as "0.00", and any other score
                                        // goes through getdecumalvalue. A null jeescore is not
                                        // equal to "", so it also reaches getdecumalvalue.
                                        tokeninput += "\"EnterScore\":\"" + HttpUtility.JavaScriptStringEncode(jeescore == "" ? "0.00" : getdecumalvalue(jeescore)) + "\",";
                                        tokeninput += "\"Status\":\"" + "ANP- Verified" + "\",";
                                        tokeninput += "\"DataSource\":\"" + mediumValue + "\",";
                                        tokeninput += "\"Source\":\"" + HttpUtility.JavaScriptStringEncode(utm_source) + "\",";
                                        tokeninput += "\"SubSource\":\"" + HttpUtility.JavaScriptStringEncode(sourceValue) + "\",";
                                        tokeninput += "\"ApplingYear\":\"" + HttpUtility.JavaScriptStringEncode(Applying_year) + "\",";
                                        // appno is an int and needs no encoding. AgentCode carries
                                        // the raw Bcode, not the decoded bookseller value.
                                        tokeninput += "\"ApplicationNo\":\"" + appno + "\",";
                                        tokeninput += "\"AgentCode\":\"" + HttpUtility.JavaScriptStringEncode(Bcode) + "\",";
                                        tokeninput += "\"PrefferSpecialization\":\"" + cstring + "\",";
                                        tokeninput += "\"schoolcity\":\"" + HttpUtility.JavaScriptStringEncode(nrischoolcity) + "\",";
                                        tokeninput += "\"SourceMedium\":\"" + HttpUtility.JavaScriptStringEncode(utm_medium) + "\",";
                                        tokeninput += "\"SourceCampaign\":\"" + HttpUtility.JavaScriptStringEncode(utm_campaign) + "\",";
                                        // csid is derived from the first program only, even when
                                        // two or three were chosen.
                                        tokeninput += "\"csid\":\"" + getprogramCSCode(prgram1) + "\",";
                                        tokeninput += "\"SourceTerm\":\"" + HttpUtility.JavaScriptStringEncode(term) + "\",";
                                        tokeninput += "\"device\":\"" + HttpUtility.JavaScriptStringEncode(device) + "\",";
                                        tokeninput += "\"creative\":\"" + HttpUtility.JavaScriptStringEncode(creative) + "\",";
                                        tokeninput += "\"loc_physical_ms\":\"" + HttpUtility.JavaScriptStringEncode(loc_physical_ms) + "\",";
                                        tokeninput += "\"adgroup\":\"" + HttpUtility.JavaScriptStringEncode(adgroup) + "\",";
                                        tokeninput += "\"placement\":\"" + HttpUtility.JavaScriptStringEncode(placement) + "\",";
                                        tokeninput += "\"target\":\"" + HttpUtility.JavaScriptStringEncode(target) + "\",";
                                        tokeninput += "\"gclid\":\"" + HttpUtility.JavaScriptStringEncode(gclid) + "\",";
                                        tokeninput += "\"Company\":\"OBLENIX\"";
                                        tokeninput += "}}";


                                        // Failures of the lead calls do not stop registration. A
                                        // WebException from either request is caught, the text
                                        // from ReadErrorResponse is appended to sf_status, and the
                                        // method carries on to the status update and messages.
                                        try
                                        {
                                            var request1 = (HttpWebRequest)WebRequest.Create(SalesForceTokenurl);
                                            request1.ContentType = "application/json";
                                            request1.Method = "POST";
                                            // The token request's body stream is opened, the lead
                                            // payload is logged with the applicant's name, email
                                            // and date, and the stream is flushed and closed
                                            // before the response is requested.
                                            using (var streamWriter = new StreamWriter(request1.GetRequestStream()))
                                            {
                                                logger.write("//// SalesForce-S1-TokenRequest" + firstname + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + " --- Request Data" + tokeninput + "/////");

                                                streamWriter.Flush();
                                                streamWriter.Close();
                                            }

                                            // GetResponse throws a WebException for an HTTP error
                                            // status. That exception lands in the catch for the
                                            // token step below.
                                            var httpResponse1 = (HttpWebResponse)request1.GetResponse();
                                            using (var streamReader1 = new StreamReader(httpResponse1.GetResponseStream()))
                                            {
                                                var result2 = streamReader1.ReadToEnd();
                                                if (result2 != null && result2 != "")
                                                {
                                                    JavaScriptSerializer serializer = new JavaScriptSerializer();

                                                    // Deserialize the JSON string into a dynamic object
                                                    dynamic getdata1 = serializer.Deserialize<object>(result2);



                                                    // Deserialize<object> returns a dictionary for a
                                                    // JSON object, which is why ContainsKey and the
                                                    // string indexer work on the dynamic value. A
                                                    // missing or empty access_token appends the whole
                                                    // token response to sf_status instead.
                                                    if (getdata1.ContainsKey("access_token") && !string.IsNullOrEmpty(getdata1["access_token"]))
                                                    {

                                                        try
                                                        {
                                                            // The token is sent as a Bearer authorization header
                                                            // on the lead request, whose body is the same
                                                            // tokeninput payload.
                                                            string accesstoken = "Bearer " + getdata1["access_token"];
                                                            var request11 = (HttpWebRequest)WebRequest.Create(SalesForceLeadStep1);
                                                            request11.Headers.Add("authorization", accesstoken);
                                                            request11.ContentType = "application/json";
                                                            request11.Method = "POST";
                                                            // ContentLength is the UTF-8 byte count of the
                                                            // payload. StreamWriter writes UTF-8 without a
                                                            // byte-order mark by default, so the declared length
                                                            // matches the bytes written even when names contain
                                                            // multi-byte characters. KeepAlive false closes the
                                                            // connection after this single call.
                                                            request11.ContentLength = Encoding.UTF8.GetByteCount(tokeninput);
                                                            request11.KeepAlive = false;


                                                            using (var streamWriter = new StreamWriter(request11.GetRequestStream()))
                                                            {
                                                                streamWriter.Write(tokeninput);
                                                            }

                                                            var httpResponse11 = (HttpWebResponse)request11.GetResponse();
                                                            using (var streamReader11 = new StreamReader(httpResponse11.GetResponseStream()))
                                                            {
                                                                var result3 = streamReader11.ReadToEnd();
                                                                if (result3 != null && result3 != "")
                                                                {
                                                                    JavaScriptSerializer serializer2 = new JavaScriptSerializer();

                                                                    // Deserialize the JSON string into a dynamic object
                                                                    dynamic getdata2 = serializer2.Deserialize<object>(result3);

                                                                    // A non-empty id becomes salesforceid, which the
                                                                    // status update stores. A response without an id key
                                                                    // contributes its message value to sf_status
                                                                    // instead.
                                                                    if (getdata2.ContainsKey("id") && getdata2["id"] != null)
                                                                    {
                                                                        if (string.IsNullOrEmpty(getdata2["id"]) != true)
                                                                        {
                                                                            salesforceid = Convert.ToString(getdata2["id"]);
                                                                            logger.write("//// SalesForce-S1-" + firstname + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesforceid + " /////");
                                                                            loggersummary.write("//// SalesForce-S1-" + firstname + "-" + email + "-" + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Status: Sucess" + salesforceid + " /////");

                                                                        }

                                                                    }
                                                                    else
                                                                    {
                                                                        string sfmessage = Convert.ToString(getdata2["message"]);
                                                                        sf_status += sfmessage;
                                                                        logger.write("//// SalesForce-S1:-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + sfmessage + " /////");
                                                                    }

                                                                }
                                                                // The full lead response is logged whether or not it
                                                                // contained an id.
                                                                logger.write("//// SalesForce-S1-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + "Response Data:" + result3);

                                                            }
                                                        }
                                                        catch (WebException webex)
                                                        {

                                                            try
                                                            {
                                                                // Any exception raised while reading the error
                                                                // response is swallowed, so a failed lead call never
                                                                // turns the answer into "false".
                                                                var httpResponse = ReadErrorResponse(webex);

                                                                sf_status += httpResponse;

                                                                logger.write("//// SalesForce-S1-Request" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + httpResponse + " /////");

                                                            }
                                                            catch (Exception e1)
                                                            {

                                                            }
                                                        }




                                                    }
                                                    else
                                                    {
                                                        sf_status += result2;
                                                        logger.write("//// SalesForce-S1-AccessToken :-" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + result2 + " /////");
                                                    }

                                                }

                                            }
                                        }
                                        catch (WebException webex2)
                                        {
                                            try
                                            {
                                                // Same handling for a failed token request, so
                                                // sf_status can gather text from the token step or
                                                // from the lead step.
                                                var httpResponse2 = ReadErrorResponse(webex2);

                                                sf_status += httpResponse2;

                                                logger.write("//// SalesForce-S1-TokenRequest" + firstname + " - " + email + " - " + DateTime.Now.Date.ToString("dd/MM/yyyy") + " - " + httpResponse2 + " /////");
                                            }
                                            catch (Exception e2)
                                            {

                                            }
                                        }


                                        // Example: a lead response with no id key but a message
                                        // "Duplicate" leaves salesforceid empty, sets sf_status to
                                        // "Duplicate" and sets the flag to 1. A run that returns
                                        // an id stores that id with flag 0.
                                        if (string.IsNullOrEmpty(sf_status) != true)
                                        {
                                            sf_flag = 1;
                                        }


                                        // This update sets status=1 whatever the lead outcome was.
                                        // A null dataset is logged through errorlog but does not
                                        // change result.
                                        string query2 = "update student_online set status=1,SalesForceID='" + salesforceid + "',SF_Status1='" + u.CleanQueryString(sf_status) + "',SF_Flag=" + sf_flag + " where studid='" + student_id + "'";
                                        DataSet dssms = dbu.executeQuery(query2);
                                        if (dssms == null)
                                        {
                                            errorlog("appno not updated", "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                                        }


                                        if (typeofnation == "indian")
                                        {

                                            // The mobile number is marked verified, with the code
                                            // stored in checkcode, only when the posted otp equals
                                            // Convert.ToString of Session["userotp"]. The
                                            // credential SMS is sent either way.
                                            if (otp == Convert.ToString(Session["userotp"]))
                                            {
                                                string save3 = "update student_online set mobileverify='1',checkcode='" + otp + "' where studid='" + student_id + "'";
                                                dbu.executeQuery(save3);
                                            }

                                            // Session["phone"] was set from the posted phone
                                            // above, so the SMS goes to the number just
                                            // registered. The text returned by sms_common is
                                            // recorded with arguments 1, 0 and the label
                                            // Thankyousms.
                                            mesg = sms_common(msg, Session["phone"].ToString());
                                            insert_sms_mail_result(1, 0, mesg, student_id, Convert.ToString(Session["phone"]), "Thankyousms");
                                        }
                                        else if (typeofnation == "nri")
                                        {
                                            // NRI applicants are not checked against an OTP, and
                                            // their mobile is marked verified directly.
                                            string save44 = "update student_online set mobileverify='1' where studid='" + student_id + "'";
                                            dbu.executeQuery(save44);
                                        }
                                        string fromname = "OBLENIX";
                                        string fromemail = "enrollments@apply.example";

                                        // NRI applicants receive the mail from a different sender
                                        // address than Indian applicants.
                                        if (typeofnation == "nri")
                                            fromemail = "international@apply.example";

                                        string subject = "OBLENIX | Application Form";
                                        string body = "";
                                        // The mail repeats the application number, user name and
                                        // plain password from msg, followed by the login link and
                                        // the app store links.
                                        string body1 = "<b>Dear Applicant,</b>  <br/><br/>  Account verified. Your Application Number is :" + appno + "  <br/>  User name :" + email +
                                            "  <br/> Password: " + password +
                                            " <br/> <br/>\r\n                                                        To complete the OBLENIX Application Form please visit - <a href='https://apply.example/login'>https://apply.example/login</a> <br/><br/> \r\n                                                        After you complete the application, stay connected, informed and updated about your admission process via the OBLENIX Mobile App. Download now. <br/> <br/>\r\n                                                        Android - <a href='https://play.google.com/store/apps/details?id=in.ac.oblenix'>https://play.google.com/store/apps/details?id=in.ac.oblenix</a>  <br/> <br/>\r\n                                                        iOS - <a href='https://apps.apple.com/in/app/oblenix-university/idAPP_STORE_ID'>https://apps.apple.com/in/app/oblenix-university/idAPP_STORE_ID</a> <br/> <br/> \r\n                                                        Regards,<br/> \r\n                                                        Team OBLENIX";

                                        // body2 wraps body1 in a bordered table with a logo header
                                        // row. This HTML is what mail_common receives.
                                        string body2 = "";
                                        body2 = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                                        body2 += "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://apply.example/img/application/oblenix%20logo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                                        body2 += "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + body1 + "<br/></td></tr><br/><br/><br/><br/>";
                                        body2 += "</table>";




                                        // body2 is passed as the HTML content and body is passed
                                        // empty. The text mail_common returns is recorded with
                                        // arguments 0, 1 and the label Thankyoumail.
                                        mesg1 = mail_common(fromname, fromemail, body2, email, subject, body);
                                        insert_sms_mail_result(0, 1, mesg1, student_id, Convert.ToString(Session["phone"]), "Thankyoumail");


                                        // The link's vL query value is the student id passed
                                        // through cr.Encrypt. body3 wraps a greeting with that
                                        // link in the same table layout as body2.
                                        var verificationlink = "http://apply.example/verifyemail?vL=" + cr.Encrypt(student_id);

                                        var verificationmaild = "Hello " + firstname + ", <br/> Thank you for registering with OBLENIX. <br/> Please click the following link to verify your email address: <br/><a href='" + verificationlink + "' target='_blank'>Click here to verify</a> ";

                                        string body3 = "";
                                        body3 = "<table style='width: 90%;border:1px solid #ddd;' cellspacing='0' cellpadding='0'>";
                                        body3 += "<tr><td style='padding:10px 0px 0px 10px;'><div style='width: 100%;border-bottom:1px solid #ddd;float:left;'><div style='float: left; width: 338px;'><img src='http://apply.example/img/application/oblenix%20logo.png' style='padding-top: 16px;' alt='OBLENIX' /></div></div></td></tr>";
                                        body3 += "<br/><br/><br/><br/><tr><td style='padding:10px;'>" + verificationmaild + "<br/></td></tr><br/><br/><br/><br/>";
                                        body3 += "</table>";

                                        // result already held "true" from the stage insert, so
                                        // reaching this line leaves the answer unchanged.
                                        result = "true";
                                    }
                                }
                                else
                                {
                                    errorlog("appno not generated", "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                                }

                            }
                        }


                    }
                }


            }
            catch (Exception ex)
            {
                // Any exception not caught above, including one from ParseExact or from the
                // dynamic response handling, is logged and answered with "false", even when the
                // student row was already inserted. If Session["student_id"] is unset,
                // Convert.ToInt32 turns the null into 0.
                errorlog(ex.ToString(), "insertstage1", "form", Convert.ToInt32(Session["student_id"]));
                result = "false";
            }
            finally
            {
                // Monitor.IsEntered is true only on the thread that holds the lock. The lock is
                // released here exactly when the release after the insert was not reached: either
                // the max-id query returned no dataset, or a step between taking the lock and that
                // release threw.
                if (Monitor.IsEntered(typeof(HomeController)))
                {
                    Monitor.Exit(typeof(HomeController));
                }
            }
            // The response body is a JSON string literal such as "true", not an object, so callers
            // compare the decoded string.
            return Json(result, JsonRequestBehavior.AllowGet);



        }

        /// <summary>
        /// Doubles every single quote so a value stays inside a '...' SQL literal, for example
        /// O'Neil becomes O''Neil. Null stays null, and concatenating null into the statement adds
        /// nothing, so the column receives ''.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

    }
}
