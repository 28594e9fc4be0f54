/*
 * Quick checks of the information pages, the photo upload endpoint, the registration mail template
 * and the currency fee lookup.
 */
namespace Oblenix.Tests;

public class PagesTests
{
    [Theory]
    [InlineData("/Home/About", "Your application description page.")]
    [InlineData("/Home/Contact", "Your contact page.")]
    [InlineData("/Home/termsandconditions", "Terms and conditions")]
    [InlineData("/Home/error", "something went wrong")]
    public async Task InformationPagesOpen(string path, string text)
    {
        Assert.Contains(text, await new Browser().Get(path));
    }

    [Fact]
    public async Task UploadedPngIsSavedWhereTheAnswerSays()
    {
        var browser = new Browser();
        Assert.Contains("action=\"/Home/getfilepath\" enctype=\"multipart/form-data\"", await browser.Get("/Home/getfilepath"));
        var form = new MultipartFormDataContent { { new ByteArrayContent(Applicant.Png), "photo", "me.png" } };
        // The answer is the saved file's path on disk, and the test reads that path directly, so
        // the site and the tests must share a filesystem.
        string path = await browser.Post("/Home/getfilepath", form);
        Assert.Matches("/profileimages/test\\d+\\.png$", path);
        Assert.Equal(Applicant.Png, File.ReadAllBytes(path));
        var text = new MultipartFormDataContent { { new StringContent("not a photo"), "photo", "notes.txt" } };
        Assert.Contains("Please upload a PNG or JPEG photo.", await browser.Post("/Home/getfilepath", text));
    }

    [Fact]
    public async Task RegistrationMailContentHasTheApplicantsDetails()
    {
        // stud_id 1 is the seeded applicant whose email and password SignInTests holds.
        string mail = await new Browser().Get("/Home/BindEmailContentHTML?stud_id=1");
        Assert.Contains(">221100001</td>", mail);
        Assert.Contains(">" + SignInTests.ApplicantEmail + "</td>", mail);
        Assert.Contains(">" + SignInTests.ApplicantPassword + "</td>", mail);
        Assert.Contains(">B.Tech</td>", mail);
    }

    [Fact]
    public async Task FeeInACurrencyFallsBackToTheStoredAmount()
    {
        // A currency with no fee of its own answers with the stored amount, 100.
        Assert.Equal("100", await new Browser().Get("/Home/checkpaymentamountByCurrency?currency=usd"));
    }
}
