/*
 * Plain property bags carried between controllers and views: back-office login fields, rows of
 * states and rows of online applicants.
 */
namespace bratalix.Models
{
    public class BackOfficeLoginViewModels
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class StateModels
    {
        /// <summary>
        /// Sno is a short, so it holds at most 32767.
        /// </summary>
        public short Sno { get; set; }
        public string CountryName { get; set; }
        public string StateName { get; set; }
        public string Status { get; set; }
        public string Uname { get; set; }
        public string Trdate { get; set; }
    }

    public class OnlineApplicantsModels
    {
        public short Sno { get; set; }
        public string StudentID { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// DOB and the status fields are plain strings, with no parsing or checking here.
        /// </summary>
        public string DOB { get; set; }
        public string Gender { get; set; }
        public string Status { get; set; }
        public string ApplStatus { get; set; }
        public string UpdatedStatus { get; set; }
    }
}
