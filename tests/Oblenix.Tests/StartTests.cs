/*
 * Checks that opening the root redirects to a login page with email and password fields and a link
 * to /apply.
 */
namespace Oblenix.Tests;

public class StartTests
{
    [Fact]
    public async Task RootEndsOnTheLoginPage()
    {
        var browser = new Browser();
        string page = await browser.Get("/");
        Assert.StartsWith("/Login/Index", browser.Address.AbsolutePath);
        Assert.Contains("name=\"email\"", page);
        Assert.Contains("name=\"password\"", page);
        Assert.Contains("href=\"/apply\"", page);
    }
}
