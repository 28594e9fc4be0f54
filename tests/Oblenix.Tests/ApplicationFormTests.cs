/*
 * Checks each stage of the application form end to end. A registered applicant updates
 * registration details, pays, saves academics and submits final details. The tests then read back
 * pages, database columns, mailed values and the saved photo file.
 */
namespace Oblenix.Tests;

public class ApplicationFormTests
{
    [Fact]
    public async Task RegistrationDetailsAreSavedAndShownAgain()
    {
        var applicant = await Applicant.Register();
        string page = await applicant.Browser.Get("/apply");
        Assert.Contains("Registration details", page);
        string answer = await applicant.Browser.Post("/Home/updatestage1",
            ("sfb_typeofnat", "indian"), ("sfb_country", "111"), ("sfb_state", "3"), ("sfb_city", "4"), ("sfb_nricity", ""),
            ("sfb_sourcetext", "Friends"), ("sfb_coachingcentre", "0"), ("sfb_othercoachingcentre", ""), ("radapplicationmade", "non_exam_jee"),
            ("hdnjeescore_sfb", "97.5"), ("sfb_nrischoolcity", ""), ("sfb_countryschool", "111"), ("sfb_otherschoolcountry", ""), ("sfb_schoolname", "Hill School"));
        Assert.Equal("\"true\"", answer);
        // The page's updatestage1 send call carries the reloaded form's address as its third
        // argument; the text up to the next quote is that address.
        string reload = page.Split("send(this, '/Home/updatestage1', '")[1].Split("'")[0];
        page = await applicant.Browser.Get(reload);
        Assert.Contains("name=\"sfb_schoolname\" value=\"Hill School\"", page);
        Assert.Contains("choose(\"sfb_state\", \"3\")", page);
        Assert.Contains("choose(\"sfb_city\", \"4\")", page);
        // Choosing non_exam_jee stores the application category as Non Exam.
        Assert.Equal("Non Exam", applicant.Column("appcat"));
        Assert.Equal("non_exam_jee", applicant.Column("examcat"));
        // A fresh Browser carries none of the applicant's cookies, so the update finds no
        // applicant and is refused.
        Assert.Equal("\"error-id not found\"", await new Browser().Post("/Home/updatestage1", ("sfb_schoolname", "x")));
    }

    [Theory]
    [InlineData("indian", "UG", "1500")]
    [InlineData("nri", "PG", "100")]
    public async Task AcademicDetailsMoveTheApplicantToStageThreeWithItsFee(string nation, string study, string fee)
    {
        // Payment comes first, and only then does the form show the academic fields. Indian
        // undergraduates end up with an amount of 1500 and NRI postgraduates with 100.
        var applicant = await Applicant.Register(nation, study);
        await applicant.PayWithPayU();
        string page = await applicant.Browser.Get("/apply");
        foreach (string field in Applicant.AcademicFields)
        {
            Assert.Contains("name=\"" + field + "\"", page);
        }
        Assert.Equal("\"true\"", await applicant.SaveAcademics());
        Assert.Equal("3", applicant.Stage);
        Assert.Equal(fee, applicant.Column("amount"));
        Assert.Equal("2016", applicant.Column("tenpassyear"));
        Assert.Equal(study == "PG" ? "72" : "", applicant.Column("grdmarks"));
        Assert.Equal("0", applicant.Column("SF_Flag"));
        Assert.Contains("Final details", await applicant.Browser.Get("/apply"));
    }

    [Fact]
    public async Task FinalDetailsEndOnThankYouWithThePhotoSaved()
    {
        var applicant = await Applicant.Register();
        await applicant.PayWithPayU();
        await applicant.SaveAcademics();
        string page = await applicant.SubmitFinal(Applicant.Png);
        Assert.Equal("/Home/Thankyou", applicant.Browser.Address.AbsolutePath);
        Assert.Contains("<b id=\"appno\">" + applicant.AppNo + "</b>", page);
        Assert.Equal("4", applicant.Stage);
        Assert.Equal("Complete", applicant.Column("fillstatus"));
        string photo = applicant.Column("uploadimg");
        Assert.Equal(applicant.AppNo + "_" + applicant.Fields["firstname"] + ".png", photo);
        // The photo is read from profileimages, beside the database file's folder, and must match
        // the uploaded bytes exactly.
        Assert.Equal(Applicant.Png, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Database.File), "../profileimages", photo)));
    }

    [Fact]
    public async Task QuotesAndAccentsInAcademicAndFinalDetailsReachTheCrm()
    {
        // Quotes, an apostrophe and non-ASCII letters in the school and the address check that
        // stages two and four pass such text on intact.
        string school = "St. Joseph's \"Doon\" School, Dehradūn";
        var applicant = await Applicant.Register();
        await applicant.PayWithPayU();
        Assert.Equal("\"true\"", await applicant.SaveAcademics(school));
        Assert.Equal("", applicant.Column("SF_Status2"));
        string address = "12 \"Rose Villa\", Rājpur Road";
        await applicant.SubmitFinal(Applicant.Png, address);
        Assert.Equal("4", applicant.Stage);
        Assert.Equal(address, applicant.Column("address_permanent1"));
        Assert.Equal("", applicant.Column("SF_Status4"));
        Assert.Equal("0", applicant.Column("SF_Flag"));
    }

    [Fact]
    public async Task APhotoOverTheLimitReturnsToTheForm()
    {
        var applicant = await Applicant.Register();
        await applicant.PayWithPayU();
        await applicant.SaveAcademics();
        // 1,000,001 bytes is one past 1,000,000. The site sends the applicant back to the form,
        // and the stage stays at 3.
        string page = await applicant.SubmitFinal(new byte[1000001]);
        Assert.Equal("/apply", applicant.Browser.Address.AbsolutePath);
        Assert.Contains("The photo must be smaller than 1 MB.", page);
        Assert.Equal("3", applicant.Stage);
    }

    [Fact]
    public async Task PrintFormShowsTheApplication()
    {
        var applicant = await Applicant.Register();
        await applicant.PayWithPayU();
        await applicant.SaveAcademics();
        string thankyou = await applicant.SubmitFinal(Applicant.Png);
        // The first href on the thank-you page is the print link. It is opened from a new Browser,
        // so it must work without the applicant's cookies.
        string link = thankyou.Split("href=\"")[1].Split("\"")[0];
        string page = await new Browser().Get(link);
        Assert.Contains("<th>Name</th><td>" + applicant.Fields["firstname"] + "</td>", page);
        Assert.Contains("<th>Course</th><td>B.Tech</td>", page);
        Assert.Contains("B.Tech Computer Science Engineering<br />B.Tech Mechanical Engineering", page);
        // New Delhi, Delhi comes from the first state and city that Fill picked from the lookups.
        Assert.Contains("<th>Address</th><td>12 Rajpur Road, New Delhi, Delhi</td>", page);
        Assert.Contains("<th>Amount</th><td>1500</td>", page);
        Assert.Contains("<th>Transaction number</th><td>" + applicant.Column("transactionNo") + "</td>", page);
        Assert.Contains("<img src=\"/profileimages/" + applicant.AppNo + "_" + applicant.Fields["firstname"] + ".png\"", page);
    }
}
