/*
 * Drives applicant registration through the site and the database to check that the form offers
 * the registration fields, that OTP and submit answers come back in the expected shape, and that a
 * new applicant gets a unique id, application number, six-character password and lead. An
 * Applicant carries its own Browser and fields: Fill has to run before Submit, and Register yields
 * an applicant that is already registered. The tests also check the dropdown sources, the email
 * and mobile taken checks, email verification, and the first sign-in.
 */
namespace Oblenix.Tests;

public class RegistrationTests
{
    [Fact]
    public async Task RegisteringMailsTheApplicationNumberAndPasswordAndCreatesALead()
    {
        var applicant = new Applicant();
        string page = await applicant.Browser.Get("/apply");
        foreach (string field in Applicant.RegistrationFields)
        {
            Assert.Contains("name=\"" + field + "\"", page);
        }
        // Fill's answer must be exactly four digits; the OTP prompt is read from OtpAnswer
        // afterwards, and the prompt must not echo the otp field's value.
        Assert.Matches("^\\d{4}$", await applicant.Fill("indian", "UG"));
        Assert.StartsWith("\"Enter OTP sent to your mobile number or Email ID", applicant.OtpAnswer);
        Assert.DoesNotContain(applicant.Fields["otp"], applicant.OtpAnswer);
        Assert.Equal("\"true\"", await applicant.Submit());
        // The application number given back to the applicant has to equal the appno column of its
        // own row.
        Assert.Equal(applicant.Column("appno"), applicant.AppNo);
        Assert.Matches("^\\w{6}$", applicant.Password);
        // Only the prefix of the SalesForceID column is checked.
        Assert.StartsWith("00Q", applicant.Column("SalesForceID"));
        Assert.Equal("1", applicant.Column("mobileverify"));
        Assert.Equal("1", applicant.Stage);
        // The student id is put straight into the query text, so this only reads the Thankyousms
        // log row of this applicant.
        Assert.Equal("false", Database.Value("select send_status from tb_1003_sms_email_logs where send_type = 'Thankyousms' and student_id = '" + applicant.Id + "'"));
    }

    [Fact]
    public async Task ConcurrentRegistrationsGetTheirOwnIdsAndApplicationNumbers()
    {
        var applicants = new List<Applicant>();
        // Each applicant is filled in turn, so only the submits below overlap.
        for (int i = 0; i < 6; i++)
        {
            applicants.Add(new Applicant());
            await applicants[i].Fill("indian", "UG");
        }
        // Task.WhenAll starts all six submits before any is awaited. That lets two requests reach
        // id and number assignment at the same time.
        string[] answers = await Task.WhenAll(applicants.Select(a => a.Submit()));
        Assert.All(answers, answer => Assert.Equal("\"true\"", answer));
        // A distinct count of 6 over 6 applicants means no id and no application number was handed
        // out twice.
        Assert.Equal(6, applicants.Select(a => a.Id).Distinct().Count());
        Assert.Equal(6, applicants.Select(a => a.AppNo).Distinct().Count());
    }

    [Fact]
    public async Task ACourseWhoseSeriesIsZeroStartsAtTheDefaultNumber()
    {
        var applicants = new[] { new Applicant(), new Applicant() };
        foreach (var applicant in applicants)
        {
            await applicant.Fill("indian", "UG");
            applicant.Fields["courseid"] = "2";
            applicant.Fields["course"] = "BBA";
        }
        // This shared series row is changed before any submit. The finally block puts it back even
        // when an assert fails, so later tests see the series value again.
        Database.Execute("update STBL_APPLICATIONFORMSERIES set appnumber = 0 where courseid = 2");
        try
        {
            Assert.Equal("\"true\"", await applicants[0].Submit());
            // With the series at 0, the first number is 500000001, and the second submit below
            // gets the next one, 500000002.
            Assert.Equal("500000001", applicants[0].AppNo);
            Assert.Equal("\"true\"", await applicants[1].Submit());
            Assert.Equal("500000002", applicants[1].AppNo);
        }
        finally
        {
            Database.Execute("update STBL_APPLICATIONFORMSERIES set appnumber = 221200000 where courseid = 2");
        }
    }

    /// <summary>
    /// The first case leaves firstname empty. The second gives a date the server cannot read.
    /// </summary>
    [Theory]
    [InlineData("firstname", "")]
    [InlineData("dob", "03/02/2004")]
    public async Task RegistrationWithoutFirstNameOrWithADateItCannotReadIsRefused(string field, string value)
    {
        var applicant = new Applicant();
        await applicant.Fill("nri", "PG");
        applicant.Fields[field] = value;
        Assert.Equal("\"false\"", await applicant.Submit());
        // A count of 0 for the email shows that a refused registration leaves no student_online
        // row behind.
        Assert.Equal("0", Database.Value("select count(*) from student_online where email = '" + applicant.Email + "'"));
    }

    [Fact]
    public async Task TakenEmailAndPhoneAreCounted()
    {
        var browser = new Browser();
        // The endpoints answer "1" for a value already stored, such as the email of the seeded
        // applicant in SignInTests, and "0" for one that is not.
        Assert.Equal("1", await browser.Get("/Home/checkdataexistsemail?strval=" + SignInTests.ApplicantEmail));
        Assert.Equal("1", await browser.Get("/Home/checkdataexistsmobile?strval=9876543210"));
        Assert.Equal("0", await browser.Get("/Home/checkdataexistsemail?strval=new.one@mail.example"));
        Assert.Equal("0", await browser.Get("/Home/checkdataexistsmobile?strval=9000000001"));
        string page = await browser.Get("/apply");
        // The page only has to reference checkTaken with each endpoint name; the script itself is
        // not run here.
        Assert.Contains("checkTaken('checkdataexistsemail'", page);
        Assert.Contains("checkTaken('checkdataexistsmobile'", page);
    }

    [Fact]
    public async Task RegistrationListsFillFromTheSeededRows()
    {
        var browser = new Browser();
        // Options parses the option elements of an answer. Courses are filtered by both type and
        // session year.
        Assert.Equal(new[] { "B.Tech", "BBA" }, Applicant.Options(await browser.Get("/Home/bindcourse?type=UG&SessionYears=2022")).Select(o => o.Text));
        Assert.Equal(new[] { "M.Tech" }, Applicant.Options(await browser.Get("/Home/bindcourse?type=PG&SessionYears=2021")).Select(o => o.Text));
        Assert.Contains("value='101' type='checkbox' name='chkpgm'/>B.Tech Computer Science Engineering", await browser.Get("/Home/bindprogram?c_id=1&SessionYears=2022"));
        Assert.Contains("MBA Marketing", await browser.Get("/Home/bindprogram?c_id=4&SessionYears=2022"));
        // MBA Marketing is offered for session 2022 but not for 2021.
        Assert.DoesNotContain("MBA Marketing", await browser.Get("/Home/bindprogram?c_id=4&SessionYears=2021"));
        string specialisations = await browser.Get("/Home/bindsubSpeicallisation?CS_ID=101,102");
        Assert.Contains("Artificial Intelligence", specialisations);
        Assert.Contains("Automotive Design", specialisations);
        Assert.Contains("Economics", await browser.Get("/Home/bindMinors?CS_ID=101"));
        Assert.Equal(new[] { "Dehradun", "Haridwar" }, Applicant.Options(await browser.Get("/Home/bindcity?stateid=1")).Select(o => o.Text));
        Assert.Equal(new[] { "Delhi", "Maharashtra", "Uttarakhand" }, Applicant.Options(await browser.Get("/Home/bindstate")).Select(o => o.Text));
        Assert.Equal(new[] { "India" }, Applicant.Options(await browser.Get("/Home/bindnricountry?type=indian")).Select(o => o.Text));
        Assert.DoesNotContain("India", Applicant.Options(await browser.Get("/Home/bindnricountry?type=nri")).Select(o => o.Text));
        Assert.Equal(new[] { "India" }, Applicant.Options(await browser.Get("/Home/bindallcountry?type=indian&nritype=indian")).Select(o => o.Text));
        // For nri, six countries are listed. India is left out of the nri country list above.
        Assert.Equal(6, Applicant.Options(await browser.Get("/Home/bindallcountry?type=nri&nritype=nri")).Count);
        Assert.Contains("Coaching Centre", Applicant.Options(await browser.Get("/Home/bindenquirysource")).Select(o => o.Text));
        Assert.Equal(new[] { "Aakash Institute", "FIITJEE", "Others" }, Applicant.Options(await browser.Get("/Home/bindcoaching")).Select(o => o.Text));
    }

    [Fact]
    public async Task VerifyEmailMarksTheApplicantVerified()
    {
        var applicant = await Applicant.Register();
        await applicant.Browser.Post("/Login/Index", ("email", applicant.Email), ("password", applicant.Password));
        // Signing in lands on /apply?student_id=..., and the value after that prefix is reused as
        // the vL token.
        string vL = applicant.Browser.Address.Query.Substring("?student_id=".Length);
        string page = await new Browser().Get("/verifyemail?vL=" + vL);
        Assert.Contains("your email address is verified", page);
        Assert.Equal("1", applicant.Column("emailverify"));
        var stranger = new Browser();
        // With no vL at all, the request ends on the login page.
        await stranger.Get("/verifyemail");
        Assert.Equal("/Login", stranger.Address.AbsolutePath);
    }

    [Fact]
    public async Task SigningInWithTheMailedPasswordOpensTheApplication()
    {
        var applicant = await Applicant.Register();
        // A new Browser has no session from registration, so reaching /apply depends only on the
        // mailed password.
        var browser = new Browser();
        string page = await browser.Post("/Login/Index", ("email", applicant.Email), ("password", applicant.Password));
        Assert.Equal("/apply", browser.Address.AbsolutePath);
        Assert.Contains(applicant.Fields["firstname"], page);
        Assert.Contains(applicant.AppNo, page);
    }
}
