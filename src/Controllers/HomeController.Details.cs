    /*
     * Saves the signed-in student's first-stage form fields to the student_online row whose studid
     * matches the session's student id. The nationality and application choice first decide the
     * appcat and examcat values. All fields then go into one update statement, and the outcome
     * comes back to the caller as a JSON string. Session supplies the id and also receives the
     * stage marker.
     */
    using System;
    using System.Data;
    using System.Web;
    using System.Web.Mvc;
    using System.Security.Cryptography;


    using bratalix.Gutils;
    using paytm;

using System.ComponentModel.DataAnnotations;
using bratalix.Models;

    namespace bratalix.Controllers
    {

        public partial class HomeController : Controller
        {

        public ActionResult updatestage1(string sfb_typeofnat, string sfb_country, string sfb_state, string sfb_city, string sfb_nricity, string sfb_sourcetext, string sfb_coachingcentre, string sfb_othercoachingcentre,

                string radapplicationmade, string hdnjeescore_sfb,string sfb_nrischoolcity, string sfb_countryschool,string sfb_otherschoolcountry,string sfb_schoolname)
            {

                string response = "";
              string appcat = "";
            string examcat = "";
            try
                {
                    if (Session["student_id"] != null)
                    {
                        // Only Indian applicants get appcat and examcat, so for any other
                        // nationality both stay empty strings. Example: radapplicationmade "exam"
                        // gives appcat "Exam" and examcat ""; any other value, such as "merit",
                        // gives "Non Exam" with examcat "merit".
                        if (sfb_typeofnat == "indian") {
                            if (radapplicationmade == "exam") {
                                appcat = "Exam";
                                examcat = "";
                            } else {
                                appcat = "Non Exam";
                                examcat = radapplicationmade;
                            }
                        }

                        string query = "";

                        // sfb_nricity is written to both address_current2 and nricity. A session
                        // id that Convert.ToInt32 cannot parse throws, and the catch below handles
                        // it.
                        query = "update student_online set Nationality = '" + u.CleanQueryString(sfb_typeofnat) + "', Ccountry = '" + u.CleanQueryString(sfb_country) + "' , Cstate = '" + u.CleanQueryString(sfb_state) + "' , Ccity = '" + u.CleanQueryString(sfb_city) + "',  address_current2 = '" + u.CleanQueryString(sfb_nricity) + "',  nricity = '" + u.CleanQueryString(sfb_nricity) + "',  nrischoolcity = '" + u.CleanQueryString(sfb_nrischoolcity) + "', enquirysourse = '" + u.CleanQueryString(sfb_sourcetext) + "', coaching = '" + u.CleanQueryString(sfb_coachingcentre) + "', othercoaching = '" + u.CleanQueryString(sfb_othercoachingcentre) + "' , appcat = '" + u.CleanQueryString(appcat) + "', examcat = '" + u.CleanQueryString(examcat) + "', score = '" + u.CleanQueryString(hdnjeescore_sfb) + "',schoolname= '" + u.CleanQueryString(sfb_schoolname) + "',schoolcountry= '" + u.CleanQueryString(sfb_countryschool) + "',otherschoolcountry= '" + u.CleanQueryString(sfb_otherschoolcountry) + "' where studid='" + Convert.ToInt32(Session["student_id"]) + "' ";

                        DataSet chk = dbu.executeQuery(query);
                        // Stage 1 is recorded and "true" returned only when a non-null DataSet
                        // comes back. Otherwise response stays "", so the caller receives an empty
                        // string.
                        if (chk != null)
                        {
                            Session["stage"] = 1;
                            response = "true";
                        }

                    }
                    else
                    {
                        response = "error-id not found";
                    }
                }
                catch (Exception err_txt)
                {
                    // Any exception is logged under this action's name, and the client gets
                    // "false", which is distinct from the "" sent when the query yields null.
                    errorlog(err_txt.ToString(), "updatestage1", "form", Convert.ToInt32(Session["student_id"]));
                    response = "false";
                }
                // AllowGet lets this action return JSON to GET requests as well as POSTs.
                return Json(response, JsonRequestBehavior.AllowGet);
            }

        }



    }
