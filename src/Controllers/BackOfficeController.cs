/*
 * Runs a session-based back-office area. The login post checks credentials through a stored
 * procedure via DBUtils and, on success, stores the user's id, name and email in session. Every
 * other page except Logout first calls checkLoginStatus, which gates access and fills ViewBag with
 * the user's name and email. Requests without a session are sent back to Index. State and
 * OnlineApplicants run fixed SQL through the shared DBUtils instance and map each row of the first
 * result table into a list of view models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using bratalix.Gutils;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Data;
using bratalix.Models;

namespace bratalix.Controllers
{
    public class BackOfficeController : Controller
    {
        /// <summary>
        /// Created once per controller instance and shared by every action that touches the
        /// database.
        /// </summary>
        private DBUtils objDbu = new DBUtils();

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Only the userid key decides the result. The method relies on login having set username
        /// and useremail at the same time, because calling ToString on a missing key would throw.
        /// </summary>
        protected bool checkLoginStatus()
        {
            if (Session["userid"] != null)
            {
                ViewBag.UserName = Session["username"].ToString();
                ViewBag.UserEmail = Session["useremail"].ToString();
                return true;
            }
            else
            {
                return false;
            }
        }

        [HttpPost]
        public ActionResult Index(BackOfficeLoginViewModels login)
        {
            string strUserName = "";
            string strPassword = "";
            int loginResult = 0;

            strUserName = login.UserName;
            strPassword = login.Password;

            // Two VarChar(20) inputs plus an output @result. The output value, read back after the
            // call, decides whether the login succeeds.
            SqlParameter[] objparams = new SqlParameter[3];
            objparams[0] = new SqlParameter("@UserId", SqlDbType.VarChar, 20);
            objparams[0].Value = strUserName;
            objparams[1] = new SqlParameter("@UserPassword", SqlDbType.VarChar, 20);
            objparams[1].Value = strPassword;
            objparams[2] = new SqlParameter("@result", SqlDbType.Int);
            objparams[2].Direction = ParameterDirection.Output;
            objparams[2].Value = 0;

            DataSet dstData = objDbu.executeSP(true, "[sp_LoginCheck]", objparams);
            // Only 1 counts as success. Any other value, such as the initial 0, leads to the error
            // message.
            loginResult = Convert.ToInt32(objparams[2].Value.ToString());
            if (loginResult == 1)
            {
                // When the result is 1, the first row of the first returned table is expected to
                // carry the trid, name and email columns that make up the session.
                Session["userid"] = dstData.Tables[0].Rows[0]["trid"].ToString();
                Session["username"] = dstData.Tables[0].Rows[0]["name"].ToString();
                Session["useremail"] = dstData.Tables[0].Rows[0]["email"].ToString();

                // Redirects so that the dashboard is served by its own GET action, which repeats
                // the session check.
                return RedirectToAction("Dashboard");
            }
            else
            {
                ViewBag.message = "Error! Invalid login credentials.";
                return View();
            }
        }

        public ActionResult Dashboard()
        {
            if (checkLoginStatus())
            {
                return View();
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        public ActionResult Logout()
        {
            // Abandon takes effect at the end of the request, so Clear empties the keys right away
            // for any code that still runs in this request.
            Session.Abandon();
            Session.Clear();
            return RedirectToAction("Index");
        }

        public ActionResult State()
        {
            if (checkLoginStatus())
            {
                List<StateModels> result = new List<StateModels>();
                // ROW_NUMBER over country name produces the serial number. Style 103 turns TRDATE
                // into a dd/mm/yyyy string, so the model receives preformatted text.
                DataSet dstData = objDbu.executeQuery("select ROW_NUMBER() OVER(ORDER BY c.countryname ASC) AS SNO, c.countryname, s.STATENAME, s.STATUS, s.UNAME, convert(varchar, s.TRDATE, 103) as TRDATE from tb_5019_STBL_STATE s join tb_5022_country c on s.countrycode = c.countrycode order by c.countryname, s.SAP_STATE ");
                // A null result, no tables or no rows all fall through to an empty list, so the
                // view always gets a non-null model.
                if (dstData != null)
                {
                    if (dstData.Tables.Count > 0)
                    {
                        if (dstData.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < dstData.Tables[0].Rows.Count; i++)
                            {
                                StateModels tmpModel = new StateModels();

                                // Convert.ToInt16 throws OverflowException once the row number
                                // passes 32767.
                                tmpModel.Sno = Convert.ToInt16(dstData.Tables[0].Rows[i]["SNO"]);
                                tmpModel.CountryName = Convert.ToString(dstData.Tables[0].Rows[i]["countryname"]);
                                tmpModel.StateName = Convert.ToString(dstData.Tables[0].Rows[i]["STATENAME"]);
                                tmpModel.Status = Convert.ToString(dstData.Tables[0].Rows[i]["STATUS"]);
                                tmpModel.Uname = Convert.ToString(dstData.Tables[0].Rows[i]["UNAME"]);
                                tmpModel.Trdate = Convert.ToString(dstData.Tables[0].Rows[i]["TRDATE"]);

                                result.Add(tmpModel);
                            }
                        }
                    }
                }
                return View(result);
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        public ActionResult OnlineApplicants()
        {
            string strSQL = "";
            // The query is built before the login check. Each alias here must match a column name
            // read in the loop below.
            strSQL += "select ROW_NUMBER() over ( order by studid) as sno, studid as student_id  ,fname as first_name,mname as middle_name,lname as last_name,dob as dob,gender as gender,";
            strSQL += " status as status,";
            strSQL += " appstatus as application_status,";
            strSQL += " UpdatedStatus as updated_status";
            strSQL += " from tb_5021_student_online";

            if (checkLoginStatus())
            {
                List<OnlineApplicantsModels> result = new List<OnlineApplicantsModels>();
                DataSet dstData = objDbu.executeQuery(strSQL);
                if (dstData != null)
                {
                    if (dstData.Tables.Count > 0)
                    {
                        if (dstData.Tables[0].Rows.Count > 0)
                        {
                            for (int i = 0; i < dstData.Tables[0].Rows.Count; i++)
                            {
                                OnlineApplicantsModels tmpModel = new OnlineApplicantsModels();

                                // The lookup of "SNO" still finds the alias sno, because DataTable
                                // column lookup falls back to a case-insensitive match.
                                tmpModel.Sno = Convert.ToInt16(dstData.Tables[0].Rows[i]["SNO"]);
                                tmpModel.StudentID = Convert.ToString(dstData.Tables[0].Rows[i]["student_id"]);
                                tmpModel.FirstName = Convert.ToString(dstData.Tables[0].Rows[i]["first_name"]);
                                tmpModel.MiddleName = Convert.ToString(dstData.Tables[0].Rows[i]["middle_name"]);
                                tmpModel.LastName = Convert.ToString(dstData.Tables[0].Rows[i]["last_name"]);
                                // The dob value is turned into text with the server's current
                                // culture, so its display format follows that setting.
                                tmpModel.DOB = Convert.ToString(dstData.Tables[0].Rows[i]["dob"]);
                                tmpModel.Gender = Convert.ToString(dstData.Tables[0].Rows[i]["gender"]);
                                tmpModel.Status = Convert.ToString(dstData.Tables[0].Rows[i]["status"]);
                                tmpModel.ApplStatus = Convert.ToString(dstData.Tables[0].Rows[i]["application_status"]);
                                tmpModel.UpdatedStatus = Convert.ToString(dstData.Tables[0].Rows[i]["updated_status"]);

                                result.Add(tmpModel);
                            }
                        }
                    }
                }
                return View(result);
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

    }
}
