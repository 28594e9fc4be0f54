/*
 * Checks applicant and staff sign-in against seeded accounts. A valid applicant lands on /apply
 * with a student_id query; bad credentials or missing application rows keep the user on the login
 * page. The tests also check that an /apply link only opens for its own applicant's session, that
 * back-office pages send signed-out users to /BackOffice, and that the State and OnlineApplicants
 * tables show the seeded rows.
 */
namespace Oblenix.Tests;

public class SignInTests
{
    /// <summary>
    /// These are the seeded applicant's credentials. RegistrationTests also uses this email as one
    /// that is already taken.
    /// </summary>
    public const string ApplicantEmail = "asha.rawat@mail.example";
    public const string ApplicantPassword = "Asha@123";

    [Fact]
    public async Task ApplicantSignsInToTheApplicationForm()
    {
        var browser = new Browser();
        await browser.Post("/Login/Index", ("email", ApplicantEmail), ("password", ApplicantPassword));
        Assert.Equal("/apply", browser.Address.AbsolutePath);
        Assert.StartsWith("?student_id=", browser.Address.Query);
    }

    [Fact]
    public async Task WrongApplicantPasswordStaysOnLogin()
    {
        var browser = new Browser();
        string page = await browser.Post("/Login/Index", ("email", ApplicantEmail), ("password", "wrong"));
        Assert.Equal("/Login/Index", browser.Address.AbsolutePath);
        Assert.Contains("Invalid Credentials", page);
    }

    [Fact]
    public async Task AnotherApplicantsLinkDoesNotOpenTheirApplication()
    {
        var applicant = await Applicant.Register();
        var other = await Applicant.Register();
        await other.Browser.Post("/Login/Index", ("email", other.Email), ("password", other.Password));
        // The link holds the other applicant's student_id, taken from the address their sign-in
        // redirected to.
        string link = other.Browser.Address.PathAndQuery;
        string page = await applicant.Browser.Get(link);
        Assert.Equal("/Login", applicant.Browser.Address.AbsolutePath);
        Assert.DoesNotContain(other.Fields["firstname"], page);
        // Being sent to /Login does not end the applicant's own session, and /apply still shows
        // their own name.
        Assert.Contains(applicant.Fields["firstname"], await applicant.Browser.Get("/apply"));
        var stranger = new Browser();
        await stranger.Get(link);
        Assert.Equal("/Login", stranger.Address.AbsolutePath);
        // The same link still opens for its owner's browser.
        Assert.Contains(other.Fields["firstname"], await other.Browser.Get(link));
    }

    [Fact]
    public async Task AnApplicantWithoutApplicationRowsIsToldAndNotSignedIn()
    {
        var applicant = await Applicant.Register();
        // Removing the support rows leaves the student row and password in place, so the failure
        // below comes from the missing rows and not from the credentials.
        Database.Execute("delete from tb_student_application_support where student_id = " + applicant.Id);
        var browser = new Browser();
        string page = await browser.Post("/Login/Index", ("email", applicant.Email), ("password", applicant.Password));
        Assert.Equal("/Login/Index", browser.Address.AbsolutePath);
        Assert.Contains("Something went wrong, please try again.", page);
        // This browser holds no applicant id after the failed sign-in, so a stage update is
        // answered with the error text.
        Assert.Equal("\"error-id not found\"", await browser.Post("/Home/updatestage1", ("sfb_schoolname", "x")));
    }

    [Fact]
    public async Task StaffSignInDashboardAndLogout()
    {
        var browser = new Browser();
        string page = await browser.Post("/BackOffice/Index", ("UserName", "admin"), ("Password", "Admin@123"));
        Assert.Equal("/BackOffice/Dashboard", browser.Address.AbsolutePath);
        Assert.Contains("Office Admin", page);
        await browser.Get("/BackOffice/Logout");
        // After logout, any staff page sends the browser back to /BackOffice.
        await browser.Get("/BackOffice/State");
        Assert.Equal("/BackOffice", browser.Address.AbsolutePath);
    }

    [Fact]
    public async Task WrongStaffPasswordShowsTheError()
    {
        var browser = new Browser();
        string page = await browser.Post("/BackOffice/Index", ("UserName", "admin"), ("Password", "wrong"));
        Assert.Contains("Error! Invalid login credentials.", page);
    }

    [Theory]
    [InlineData("/BackOffice/State")]
    [InlineData("/BackOffice/OnlineApplicants")]
    public async Task StaffPagesNeedSignIn(string path)
    {
        var browser = new Browser();
        string page = await browser.Get(path);
        Assert.Equal("/BackOffice", browser.Address.AbsolutePath);
        Assert.Contains("name=\"UserName\"", page);
    }

    [Fact]
    public async Task StatesAreListedWithCountryStatusUserAndDate()
    {
        var browser = new Browser();
        await browser.Post("/BackOffice/Index", ("UserName", "admin"), ("Password", "Admin@123"));
        string page = await browser.Get("/BackOffice/State");
        // The columns are id, country, state, status, the user who added the row, and the date as
        // day/month/year.
        Assert.Contains("<tr><td>1</td><td>India</td><td>Uttarakhand</td><td>1</td><td>admin</td><td>15/01/2021</td></tr>", page);
        Assert.Contains("<tr><td>4</td><td>United States</td><td>California</td><td>1</td><td>admin</td><td>05/03/2021</td></tr>", page);
    }

    [Fact]
    public async Task OnlineApplicantsAreListedWithTheirStatuses()
    {
        var browser = new Browser();
        await browser.Post("/BackOffice/Index", ("UserName", "admin"), ("Password", "Admin@123"));
        string page = await browser.Get("/BackOffice/OnlineApplicants");
        // The date cell is matched only on containing 2003, so its format does not matter. The
        // middle-name cell is empty.
        Assert.Matches("<tr><td>1</td><td>1</td><td>Asha</td><td></td><td>Rawat</td><td>[^<]*2003[^<]*</td><td>Female</td><td>1</td><td>In Process</td><td>0</td></tr>", page);
    }
}
