/*
 * Builds the data for a printable student application form and supplies lookup helpers that turn
 * stored codes into display text. The printform action reads a student_id from the query string
 * and passes it through cr.DecryptForQueryString. It then runs one joined query and copies the
 * first matching row into ViewBag entries for the view. The view gets the three program names from
 * getprogramname, which runs one more query for each program. The other helpers follow the same
 * pattern: look up a single value by code and return an empty string when nothing matches. Two of
 * them instead map fixed codes to labels with no database access.
 */
using paytm;
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using bratalix.Models;
using System.Security.Cryptography;

namespace bratalix.Controllers
{
    public partial class HomeController : Controller
    {

        /// <summary>
        /// With no query string at all, the view renders with no ViewBag data. With a query string
        /// that lacks a non-empty student_id, the user is sent to the login page instead.
        /// </summary>
        public ActionResult printform()
        {


            if (Request.QueryString.Count > 0)
            {
                if (Request.QueryString["student_id"] != null && Request.QueryString["student_id"] != "")
                {
                    string stu = Request.QueryString["student_id"].ToString();
                    // The raw query-string value is never used in SQL; only the value returned by
                    // cr.DecryptForQueryString becomes the student id.
                    string student_id = cr.DecryptForQueryString(stu);
                    String sql = "";
                    // Inner joins need a support row and a course row for the student, or no row
                    // comes back. State and city are left joins, so a missing state or city gives
                    // empty STATENAME or cityname instead of dropping the row. Each single quote
                    // in the id is doubled, so O'Neil is sent as O''Neil.
                    sql = "select s.uploadimg, s.appcat, s.amount, s.transactionNo, s.paymentdate, s.program1," +
                                " s.program2, s.program3 , " +
                                "co.C_NAME,s.twelvepassyear, " +
                                " s.address_permanent1, s.dob, s.courseid, sm.STATENAME, cm.cityname," +
                                " s.appno, s.fname, sp.complete_stage, s.email, s.mobile, s.courseid, s.Nationality ,s.studid  " +
                                "from tb_student_application_support sp join student_online s on sp.student_id=s.studid" +
                                " left join STBL_STATE sm on  sm.stid = s.Cstate left join STBL_CITY cm " +
                                " on cm.city_id = s.Ccity join STBL_COURSE co on co.C_ID = s.courseid where s.studid = '" + (student_id ?? "").Replace("'", "''") + "'";

                    DataSet ds = new DataSet();
                    ds = dbu.executeQuery(sql);
                    // Tables[0] is read only after the null check. If no row matches, the ViewBag
                    // entries stay unset and the view still renders.
                    if (ds != null)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            ViewBag.fname = ds.Tables[0].Rows[0]["fname"].ToString();
                            ViewBag.email = ds.Tables[0].Rows[0]["email"].ToString();
                            ViewBag.phone = ds.Tables[0].Rows[0]["mobile"].ToString();
                            ViewBag.dob = ds.Tables[0].Rows[0]["dob"].ToString();
                            ViewBag.address = ds.Tables[0].Rows[0]["address_permanent1"].ToString();
                            ViewBag.state = ds.Tables[0].Rows[0]["STATENAME"].ToString();
                            ViewBag.city = ds.Tables[0].Rows[0]["cityname"].ToString();
                            ViewBag.Nationality = ds.Tables[0].Rows[0]["Nationality"].ToString();
                            ViewBag.coursename = ds.Tables[0].Rows[0]["C_NAME"].ToString();
                            // Each call runs its own query against STBL_COURSESTREAM. A program
                            // code with no match shows as an empty name.
                            ViewBag.program1 = getprogramname(ds.Tables[0].Rows[0]["program1"].ToString());
                            ViewBag.program2 = getprogramname(ds.Tables[0].Rows[0]["program2"].ToString());
                            ViewBag.program3 = getprogramname(ds.Tables[0].Rows[0]["program3"].ToString());
                            ViewBag.transactionNo = ds.Tables[0].Rows[0]["transactionNo"].ToString();
                            ViewBag.paymentdate = ds.Tables[0].Rows[0]["paymentdate"].ToString();
                            ViewBag.amount = ds.Tables[0].Rows[0]["amount"].ToString();
                            ViewBag.appno = ds.Tables[0].Rows[0]["appno"].ToString();
                            ViewBag.appcat = ds.Tables[0].Rows[0]["appcat"].ToString();
                            ViewBag.uploadimg = ds.Tables[0].Rows[0]["uploadimg"].ToString();
                        }
                    }
                }
                else
                {
                    // This passes user=user as a route value to Login/Index.
                    return RedirectToAction("Index", "Login", new { user = "user" });
                }
            }




            return View();
        }

        public ActionResult testpaytm()
        {
            return View();
        }

        /// <summary>
        /// Looks up C_NAME for a course id. It returns "" when the DataSet is null or has no rows,
        /// and the first row's value when several match.
        /// </summary>
        public string getcoursename(string pgm)
        {
            string pgmname = "";
            String sql = "select C_NAME from  STBL_COURSE where C_ID='" + (pgm ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                pgmname = ds.Tables[0].Rows[0]["C_NAME"].ToString();
            }
            else
            {
                pgmname = "";
            }

            return pgmname;
        }

        /// <summary>
        /// This is the lookup that printform uses for program1 to program3. It matches on CS_ID and
        /// returns cs_name, or "" when there is no match.
        /// </summary>
        public string getprogramname(string pgm)
        {
            string pgmname = "";
            String sql = "select cs_name from  STBL_COURSESTREAM where CS_ID='" + (pgm ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                pgmname = ds.Tables[0].Rows[0]["cs_name"].ToString();
            }
            else
            {
                pgmname = "";
            }

            return pgmname;

        }

        /// <summary>
        /// This runs the same CS_ID lookup as getprogramname but returns CS_CODE instead of the
        /// display name.
        /// </summary>
        public string getprogramCSCode(string pgm)
        {
            string pgmname = "";
            String sql = "select CS_CODE from  STBL_COURSESTREAM where CS_ID='" + (pgm ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                pgmname = ds.Tables[0].Rows[0]["CS_CODE"].ToString();
            }
            else
            {
                pgmname = "";
            }

            return pgmname;
        }

        /// <summary>
        /// Countrycode is also selected but not used; only countryname is returned.
        /// </summary>
        public string getCountryName(string countryCode)
        {
            string cn = "";
            String sql = "select Countrycode,countryname from country where Countrycode='" + (countryCode ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                cn = ds.Tables[0].Rows[0]["countryname"].ToString();
            }
            return cn;
        }

        public string getStateName(string stateCode)
        {
            string name = "";
            // A state name is returned only when the row also has Countrycode 111 and status 1.
            // Otherwise the result is "" even if the stid exists.
            String sql = "select STID, STATENAME from STBL_STATE where Countrycode = 111 and status = 1 and stid='" + (stateCode ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // The query selects STATENAME, but the column is read as StateName. DataRow column
                // lookup falls back to a case-insensitive match, so this still finds the column.
                name = ds.Tables[0].Rows[0]["StateName"].ToString();
            }
            return name;
        }
        /// <summary>
        /// Only cities with status 1 are found. An inactive city id gives "".
        /// </summary>
        public string getCityName(string cityCode)
        {
            string ct = "";
            String sql = "select city_id,cityname from  STBL_CITY where status = 1 and city_id='" + (cityCode ?? "").Replace("'", "''") + "'";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                ct = ds.Tables[0].Rows[0]["cityname"].ToString();
            }
            return ct;
        }

        public string getSalesForceId(string student_id)
        {
            string sf = "";
            // This takes the stored SalesForceID column for one student.
            String sql = "select SalesForceID from student_online where studid='" + (student_id ?? "").Replace("'", "''") + "' ";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                // Convert.ToString turns a database NULL into "", so a student with no stored id
                // and a missing student both return "".
                sf = Convert.ToString(ds.Tables[0].Rows[0]["SalesForceID"]);
            }
            else
            {
                sf = "";
            }
            return sf;
        }

        public string getcourseType(string student_id)
        {
            string coursetype = "";
            // The subquery finds the student's courseid, and the outer query reads that course's
            // COURSETYPE. If more than one row comes back, only the first is used.
            String sql = "select COURSETYPE from  STBL_COURSE where C_ID in (select courseid from student_online where studid='" + (student_id ?? "").Replace("'", "''") + "') ";
            DataSet ds = dbu.executeQuery(sql);
            if (ds != null && ds.Tables[0].Rows.Count > 0)
            {
                coursetype = ds.Tables[0].Rows[0]["COURSETYPE"].ToString();
            }
            else
            {
                coursetype = "";
            }
            return coursetype;
        }

        /// <summary>
        /// Maps an application-mode key to a fixed label with no database access. Unknown keys give
        /// "", and so does null, because a switch on a null string falls to default.
        /// </summary>
        public string getModeOfApplicationName(string examcat)
        {

            string examcatname = "";
            switch (examcat)
            {
                case "exam":
                    examcatname = "Through OBLENIX Entrance Exam";
                    break;
                // pgnonexam and non_exam_ug share the same label.
                case "pgnonexam":
                    examcatname = "Through Non Exam";
                    break;
                case "non_exam_ug":
                    examcatname = "Through Non Exam";
                    break;
                case "non_exam_jee":
                    examcatname = "Through IIT JEE Scores";
                    break;
                case "non_exam_uceed":
                    examcatname = "Through UCEED/JEE mains Scores";
                    break;
                case "non_exam_clat":
                    examcatname = "Through CLAT Scores";
                    break;
                case "non_exam_clat_lsat":
                    examcatname = "Through CLAT/LSAT Scores";
                    break;
                case "non_exam_board_merit":
                    examcatname = "Through Board Merit";
                    break;
                default:
                    examcatname = "";
                    break;
            }

            return examcatname;
        }
        /// <summary>
        /// Maps the stored category codes "1" to "5" to labels.
        /// </summary>
        public string getCategoryName(string caste)
        {
            string category = "";
            switch (caste)
            {
                case "1":
                    category = "General";
                    break;
                case "5":
                    category = "Differently Abled";
                    break;
                case "3":
                    category = "OBC";
                    break;
                case "2":
                    category = "SC";
                    break;
                case "4":
                    category = "ST";
                    break;
                // Any other value, including null or empty, is shown as General, the same label as
                // code "1".
                default:
                    category = "General";
                    break;
            }
            return category;
        }
    }
}
