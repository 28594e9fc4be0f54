namespace Oblenix.Tests;

// The mails the SMTP stand-in wrote to its folder since this mailbox was opened.
public class Mailbox
{
    private static readonly string Folder = Environment.GetEnvironmentVariable("MAIL_DIR") ?? Path.Combine(AppContext.BaseDirectory, "../../../../../run/test/mail");
    /// <summary>
    /// Files already in the folder at construction are ignored.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>(Directory.GetFiles(Folder));

    public List<string> New()
    {
        return Directory.GetFiles(Folder).Where(f => !seen.Contains(f)).OrderBy(f => f).Select(File.ReadAllText).ToList();
    }

    public string To(string address)
    {
        // Throws unless exactly one new mail went to the address.
        return New().Single(m => m.Contains("\nTo: " + address));
    }
}
