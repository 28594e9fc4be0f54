using System.Text.RegularExpressions;

namespace Oblenix.Tests;

// A new applicant registered through the registration form's lookups, OTP and insertstage1.
public class Applicant
{
    public static readonly string[] RegistrationFields =
    {
        "typeofnation", "firstname", "middlename", "lastname", "dob", "typeofgender", "email", "phone", "study", "Applying_year",
        "courseid", "course", "cid", "country", "state", "indiancity", "nricity", "schoolcountry", "otherschoolcountry", "schoolname",
        "nrischoolcity", "source", "coachinginstitute", "othercoachingcentre", "applicationmade", "jeescore", "otp", "crmleadguid",
        "crminsertflag", "ProspectID", "utm_source", "utm_medium", "utm_campaign", "Bcode", "Mcode", "term", "device", "creative",
        "loc_physical_ms", "adgroup", "placement", "target", "gclid"
    };

    public Browser Browser { get; } = new Browser();
    public Dictionary<string, string> Fields { get; } = RegistrationFields.ToDictionary(f => f, f => "");
    public string Email => Fields["email"];
    public string Id => Database.Value("select studid from student_online where email = '" + Email + "'");
    public string AppNo { get; private set; }
    public string Password { get; private set; }

    public static List<(string Value, string Text)> Options(string html)
    {
        return Regex.Matches(html, "<option Value='([^']*)' ?(?:selected ?)?>([^<]*)</option>")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value.Trim())).Where(o => o.Item1 != "0").ToList();
    }

    public async Task<string> Fill(string nation, string study)
    {
        string unique = Guid.NewGuid().ToString("N").Substring(0, 8);
        Fields["typeofnation"] = nation;
        Fields["firstname"] = "Test" + unique;
        Fields["lastname"] = "Applicant";
        Fields["dob"] = "2004-02-03";
        Fields["typeofgender"] = "Female";
        Fields["email"] = unique + "@mail.example";
        Fields["phone"] = "9" + (Math.Abs(unique.GetHashCode()) % 1000000000).ToString("D9");
        Fields["study"] = study;
        Fields["Applying_year"] = "2022";
        await Browser.Get("/apply");
        var course = Options(await Browser.Get("/Home/bindcourse?type=" + study + "&SessionYears=2022"))[0];
        Fields["courseid"] = course.Value;
        Fields["course"] = course.Text;
        string programmes = await Browser.Get("/Home/bindprogram?c_id=" + course.Value + "&SessionYears=2022");
        Fields["cid"] = string.Join(",", Regex.Matches(programmes, "value='(\\d+)'").Select(m => m.Groups[1].Value));
        Fields["country"] = Options(await Browser.Get("/Home/bindnricountry?type=" + nation))[0].Value;
        if (nation == "indian")
        {
            Fields["state"] = Options(await Browser.Get("/Home/bindstate"))[0].Value;
            Fields["indiancity"] = Options(await Browser.Get("/Home/bindcity?stateid=" + Fields["state"]))[0].Value;
        }
        else
        {
            Fields["nricity"] = "Dubai";
        }
        Fields["schoolcountry"] = Options(await Browser.Get("/Home/bindallcountry?type=" + nation + "&nritype=" + nation))[0].Value;
        Fields["schoolname"] = "City School";
        Fields["source"] = Options(await Browser.Get("/Home/bindenquirysource")).First(o => o.Text == "Internet").Text;
        Fields["coachinginstitute"] = "0";
        Fields["applicationmade"] = "exam";
        var mailbox = new Mailbox();
        await Browser.Post("/Home/generateotp", ("phone", Fields["phone"]), ("emailTo", Email));
        Fields["otp"] = Regex.Match(mailbox.To(Email), "one time password \\(OTP\\) .* is (\\d+),").Groups[1].Value;
        return Fields["otp"];
    }

    public async Task<string> Submit()
    {
        var mailbox = new Mailbox();
        string answer = await Browser.Post("/Home/insertstage1", Fields.Select(f => (f.Key, f.Value)).ToArray());
        if (answer == "\"true\"")
        {
            string welcome = mailbox.New().Single(m => m.Contains("Subject: OBLENIX | Application Form"));
            AppNo = Regex.Match(welcome, "Application Number is :(\\d+)").Groups[1].Value;
            Password = Regex.Match(welcome, "Password: (\\w+)").Groups[1].Value;
        }
        return answer;
    }

    public static async Task<Applicant> Register(string nation = "indian", string study = "UG")
    {
        var applicant = new Applicant();
        await applicant.Fill(nation, study);
        Assert.Equal("\"true\"", await applicant.Submit());
        return applicant;
    }
}
