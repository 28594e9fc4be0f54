/*
 * Drives one applicant through the site the way a browser does. Fill reads the registration
 * lookups and the mailed OTP, and Submit posts stage one and reads the application number and
 * password from the welcome mail. PayWithPayU, SaveAcademics and SubmitFinal then post the later
 * stages in that order. Email ties everything to the database: Column, Id and Stage all find the
 * applicant's row by it, so they work only after Submit has succeeded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Oblenix.Tests;

// A new applicant registered through the registration form's lookups, OTP and insertstage1.
public class Applicant
{
    /// <summary>
    /// These are the keys posted to insertstage1. Fields starts each one as an empty string, so any
    /// that Fill leaves alone are posted empty.
    /// </summary>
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
    public string Id => Column("studid");
    /// <summary>
    /// Looks the stage up by Id, so the student_online row must exist first.
    /// </summary>
    public string Stage => Database.Value("select complete_stage from tb_student_application_support where student_id = " + Id);
    public string AppNo { get; private set; }
    public string OtpAnswer { get; private set; }
    public string Password { get; private set; }

    public string Column(string column)
    {
        return Database.Value("select " + column + " from student_online where email = '" + Email + "'");
    }

    /// <summary>
    /// Parses option tags with single-quoted values and skips the placeholder whose value is 0. For
    /// example, &lt;option Value='3' selected&gt;Delhi &lt;/option&gt; gives ("3", "Delhi").
    /// </summary>
    public static List<(string Value, string Text)> Options(string html)
    {
        return Regex.Matches(html, "<option Value='([^']*)' ?(?:selected ?)?>([^<]*)</option>")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value.Trim())).Where(o => o.Item1 != "0").ToList();
    }

    public async Task<string> Fill(string nation, string study)
    {
        // Eight hex characters from a new GUID make the name and email differ from run to run.
        string unique = Guid.NewGuid().ToString("N").Substring(0, 8);
        Fields["typeofnation"] = nation;
        Fields["firstname"] = "Test" + unique;
        Fields["lastname"] = "Applicant";
        Fields["dob"] = "2004-02-03";
        Fields["typeofgender"] = "Female";
        Fields["email"] = unique + "@mail.example";
        // Gives a 10-digit number starting with 9: the hash modulo 10^9, padded to nine digits, so
        // a hash of 1234 becomes 9000001234.
        Fields["phone"] = "9" + (Math.Abs(unique.GetHashCode()) % 1000000000).ToString("D9");
        Fields["study"] = study;
        Fields["Applying_year"] = "2022";
        // Opens the form first in this same browser, so the lookups below share its cookies.
        await Browser.Get("/apply");
        // Takes the first course offered; these lookups throw if a list comes back empty.
        var course = Options(await Browser.Get("/Home/bindcourse?type=" + study + "&SessionYears=2022"))[0];
        Fields["courseid"] = course.Value;
        Fields["course"] = course.Text;
        string programmes = await Browser.Get("/Home/bindprogram?c_id=" + course.Value + "&SessionYears=2022");
        // cid lists every programme id of that course, comma-separated, for example 5,6.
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
        // The source is posted as the option's text, not its value.
        Fields["source"] = Options(await Browser.Get("/Home/bindenquirysource")).First(o => o.Text == "Internet").Text;
        Fields["coachinginstitute"] = "0";
        Fields["applicationmade"] = "exam";
        // The mailbox is opened before the OTP request so that only mail written after it counts.
        // To then demands exactly one mail to this address, and if the OTP pattern does not match,
        // the field is posted empty.
        var mailbox = new Mailbox();
        OtpAnswer = await Browser.Post("/Home/generateotp", ("phone", Fields["phone"]), ("emailTo", Email));
        Fields["otp"] = Regex.Match(mailbox.To(Email), "one time password \\(OTP\\) .* is (\\d+),").Groups[1].Value;
        return Fields["otp"];
    }

    public async Task<string> Submit()
    {
        var mailbox = new Mailbox();
        // Every registration field is posted, including empty ones; on success the site answers
        // with the JSON string true.
        string answer = await Browser.Post("/Home/insertstage1", Fields.Select(f => (f.Key, f.Value)).ToArray());
        if (answer == "\"true\"")
        {
            // The welcome mail must be the only new mail with this subject and recipient; the
            // application number and password are scraped from it.
            string welcome = mailbox.New().Single(m => m.Contains("Subject: OBLENIX | Application Form") && m.Contains("\nTo: " + Email));
            AppNo = Regex.Match(welcome, "Application Number is :(\\d+)").Groups[1].Value;
            Password = Regex.Match(welcome, "Password: (\\w+)").Groups[1].Value;
        }
        return answer;
    }

    public static Dictionary<string, string> HiddenFields(string form)
    {
        // Collects every name/value attribute pair in either quote style; a name that appears
        // twice makes ToDictionary throw.
        return Regex.Matches(form, "name=[\"']([^\"']+)[\"'] value=[\"']([^\"']*)[\"']").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
    }

    // PayU posts back what the payment form sent, with its status and a hash signed with the SALT.
    public async Task<string> PayWithPayU(string status = "success", string salt = null)
    {
        var sent = HiddenFields(await Browser.Post("/Home/Payment"));
        var callback = new Dictionary<string, string>
        {
            ["mihpayid"] = "4039937", ["mode"] = "CC", ["status"] = status, ["phone"] = Fields["phone"], ["Error"] = "E000",
            ["bankcode"] = "CC", ["PG_TYPE"] = "HDFCPG", ["bank_ref_num"] = "81234", ["unmappedstatus"] = "captured",
        };
        // The callback echoes the ten fields the payment form sent, and the hash below covers
        // them.
        foreach (string field in new[] { "key", "txnid", "amount", "productinfo", "firstname", "email", "udf1", "udf2", "udf3", "udf4" })
        {
            callback[field] = sent[field];
        }
        // Without a salt argument, the salt matching the applicant's nation is used; passing a
        // different one tests rejection.
        salt ??= Fields["typeofnation"] == "nri" ? "intlSalt" : "eCwWELxi";
        // The response hash takes the salt, the status and six empty slots, then the request's ten
        // fields in reverse order, from udf4 back to key.
        string signed = salt + "|" + status + "|||||||" + string.Join("|", new[] { "udf4", "udf3", "udf2", "udf1", "email", "firstname", "productinfo", "amount", "txnid", "key" }.Select(f => callback[f]));
        // Lowercase hex of the 64-byte SHA-512 digest, 128 characters long.
        callback["hash"] = Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(signed)));
        return await Browser.Post("/Home/responsepayment", callback.Select(f => (f.Key, f.Value)).ToArray());
    }

    public static readonly string[] AcademicFields =
    {
        "tenthmarktype", "tenthyearofpassing", "tenthmarkper", "tenthmarkcgpa", "twyearofpassing", "twper", "twsclclg", "twelfthappearing",
        "typeofnation", "nriedu", "nricountry", "twelvpcmpercentage", "pgappearing", "pgyearofappearing", "pgpercentage", "ProspectID"
    };

    public async Task<string> SaveAcademics(string school = "City School")
    {
        var fields = AcademicFields.ToDictionary(f => f, f => "");
        fields["typeofnation"] = Fields["typeofnation"];
        fields["tenthmarktype"] = "Percentage";
        fields["tenthmarkper"] = "88.5";
        fields["tenthyearofpassing"] = Options(await Browser.Get("/Home/bindyear10")).First(o => o.Value == "2016").Value;
        fields["twelfthappearing"] = "No";
        // Twelfth-grade years start two years after the tenth: 2016 + 2 asks for years from 2018,
        // and the first one offered is taken.
        fields["twyearofpassing"] = Options(await Browser.Get("/Home/bindyearnew?type=no&minyear=" + (int.Parse(fields["tenthyearofpassing"]) + 2)))[0].Value;
        fields["twper"] = "91";
        fields["twelvpcmpercentage"] = "90";
        fields["twsclclg"] = school;
        fields["nricountry"] = Options(await Browser.Get("/Home/bindnricountrystudy"))[0].Value;
        fields["pgappearing"] = "no";
        fields["pgyearofappearing"] = Options(await Browser.Get("/Home/bindyear?type=no"))[0].Value;
        // Graduation marks are sent only for postgraduate applicants.
        fields["pgpercentage"] = Fields["study"] == "PG" ? "72" : "";
        return await Browser.Post("/Home/insertstage2", fields.Select(f => (f.Key, f.Value)).ToArray());
    }

    /// <summary>
    /// Fixed image bytes used as the photo and later compared byte for byte with the saved file.
    /// </summary>
    public static readonly byte[] Png = Convert.FromHexString("89504e470d0a1a0a0000000d49484452000000010000000108060000001f15c4890000000d49444154789c6360000002000154a24f5d0000000049454e44ae426082");

    public async Task<string> SubmitFinal(byte[] photo, string address = "12 Rajpur Road")
    {
        var form = new MultipartFormDataContent();
        // cid here is the chosen course id. Reading Id requires the applicant's row to exist
        // already.
        var fields = new Dictionary<string, string>
        {
            ["hdnstudentid"] = Id, ["typeofnation"] = Fields["typeofnation"], ["typeofgender"] = Fields["typeofgender"], ["cid"] = Fields["courseid"],
            ["caste"] = "3", ["domicile"] = "Yes", ["address1"] = address, ["address2"] = "", ["address3"] = "Dehradun", ["address4"] = "",
            ["address5"] = "", ["address6"] = "", ["pincode"] = "248001", ["nriaddress"] = "",
            ["examcity1"] = Options(await Browser.Get("/Home/bindexamcity"))[0].Value, ["examcity2"] = "Delhi",
        };
        foreach (var field in fields)
        {
            form.Add(new StringContent(field.Value), field.Key);
        }
        form.Add(new ByteArrayContent(photo), "photo", "me.png");
        return await Browser.Post("/apply", form);
    }

    public static async Task<Applicant> Register(string nation = "indian", string study = "UG")
    {
        var applicant = new Applicant();
        // Register asserts that stage one succeeded, so tests can go straight on to payment.
        await applicant.Fill(nation, study);
        Assert.Equal("\"true\"", await applicant.Submit());
        return applicant;
    }
}
