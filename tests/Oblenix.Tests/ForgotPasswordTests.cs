/*
 * Requests a forgotten password by email or by mobile number, then checks the page message and the
 * mails written since the request.
 */
namespace Oblenix.Tests;

public class ForgotPasswordTests
{
    [Theory]
    [InlineData(SignInTests.ApplicantEmail)]
    [InlineData("9876543210")]
    public async Task PasswordIsMailedToTheApplicant(string emailOrMobile)
    {
        var mailbox = new Mailbox();
        string page = await new Browser().Post("/Login/forgotpassword", ("emailormobile", emailOrMobile));
        Assert.Contains("<p id=\"msgforgot\">success</p>", page);
        // The email and the mobile number both resolve to the same seeded applicant, so the mail
        // goes to that applicant's address.
        string mail = mailbox.To(SignInTests.ApplicantEmail);
        Assert.Contains("Subject: OBLENIX | Forgot password", mail);
        Assert.Contains("your  password is " + SignInTests.ApplicantPassword, mail);
    }

    [Theory]
    [InlineData("nobody@mail.example")]
    [InlineData("")]
    public async Task UnknownOrEmptyGivesFailure(string emailOrMobile)
    {
        var mailbox = new Mailbox();
        string page = await new Browser().Post("/Login/forgotpassword", ("emailormobile", emailOrMobile));
        Assert.Contains("<p id=\"msgforgot\">failure</p>", page);
        // No mail at all may be written on failure.
        Assert.Empty(mailbox.New());
    }
}
