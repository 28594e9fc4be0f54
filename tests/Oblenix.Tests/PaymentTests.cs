/*
 * Covers both payment gateways: the PayU and Paytm forms the site builds, their signatures, and
 * how the callbacks either move a registered applicant from stage 1 to stage 2 or leave it on the
 * failure page. Callbacks are signed here with the gateways' own hashing, so a wrong salt or key
 * must be refused.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblenix.Tests;

public class PaymentTests
{
    [Fact]
    public async Task PayUFormIsSignedAndItsSuccessCallbackMarksTheApplicantPaid()
    {
        var applicant = await Applicant.Register();
        Assert.Contains("onclick=\"pay('/Home/Payment')\"", await applicant.Browser.Get("/apply"));
        string form = await applicant.Browser.Post("/Home/Payment");
        Assert.Contains("action=\"https://test.payu.in/_payment\"", form);
        var sent = Applicant.HiddenFields(form);
        Assert.Equal("1500", sent["amount"]);
        Assert.Equal(applicant.AppNo, sent["udf4"]);
        // Recomputes the request hash from the hidden fields: the ten fields joined by pipes, then
        // seven more pipes and the Indian salt, hashed with SHA-512.
        string signed = string.Join("|", new[] { "key", "txnid", "amount", "productinfo", "firstname", "email", "udf1", "udf2", "udf3", "udf4" }.Select(f => sent[f])) + "|||||||eCwWELxi";
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(signed))), sent["hash"]);

        await applicant.PayWithPayU();
        Assert.Equal("/apply", applicant.Browser.Address.AbsolutePath);
        // A successful payment redirects to the form with the student id in the query, and the
        // print page below reuses that query.
        Assert.StartsWith("?student_id=", applicant.Browser.Address.Query);
        Assert.Equal("2", applicant.Stage);
        string transaction = applicant.Column("transactionNo");
        // The stored transaction number is 20 characters long.
        Assert.Equal(20, transaction.Length);
        string print = await new Browser().Get("/Home/printform" + applicant.Browser.Address.Query);
        Assert.Contains("<th>Transaction number</th><td>" + transaction + "</td>", print);
    }

    [Fact]
    public async Task PayUFormsStartedTogetherGetTheirOwnTransactionsAndShowPostedValuesEncoded()
    {
        // The two registrations run one after the other; only the payment-form posts overlap,
        // through Task.WhenAll, and each must get its own txnid.
        var applicants = new[] { await Applicant.Register(), await Applicant.Register() };
        string[] forms = await Task.WhenAll(applicants.Select(a => a.Browser.Post("/Home/Payment")));
        Assert.NotEqual(Applicant.HiddenFields(forms[0])["txnid"], Applicant.HiddenFields(forms[1])["txnid"]);
        // A posted txnid containing a double quote must come back HTML-encoded inside the
        // attribute.
        string form = await applicants[0].Browser.Post("/Home/Payment", ("txnid", "TX\"42"));
        Assert.Contains("name=\"txnid\" value=\"TX&quot;42\"", form);
    }

    [Fact]
    public async Task AnIndianResidentSchooledAbroadPaysTheInternationalFee()
    {
        // Registers as NRI, then updates stage one to Indian with schooling in country 229. Both
        // gateways still charge the international 100 under intlKey, and the amount is still 100
        // after academics are saved.
        var applicant = await Applicant.Register("nri");
        Assert.Equal("\"true\"", await applicant.Browser.Post("/Home/updatestage1",
            ("sfb_typeofnat", "indian"), ("sfb_country", "111"), ("sfb_state", "3"), ("sfb_city", "4"), ("sfb_nricity", ""),
            ("sfb_sourcetext", "Internet"), ("sfb_coachingcentre", "0"), ("sfb_othercoachingcentre", ""), ("radapplicationmade", "exam"),
            ("hdnjeescore_sfb", ""), ("sfb_nrischoolcity", "Dubai"), ("sfb_countryschool", "229"), ("sfb_otherschoolcountry", ""), ("sfb_schoolname", "Dubai School")));
        // Signs in again with the mailed password before asking for the Paytm form.
        await applicant.Browser.Post("/Login/Index", ("email", applicant.Email), ("password", applicant.Password));
        Assert.Equal("100", Applicant.HiddenFields(await applicant.Browser.Post("/Home/PaymentPT"))["TXN_AMOUNT"]);
        var payu = Applicant.HiddenFields(await applicant.Browser.Post("/Home/Payment"));
        Assert.Equal("100", payu["amount"]);
        Assert.Equal("intlKey", payu["key"]);
        await applicant.PayWithPayU(salt: "intlSalt");
        // SaveAcademics posts the nation from Fields, so Fields must be updated to match the
        // stage-one change.
        applicant.Fields["typeofnation"] = "indian";
        Assert.Equal("\"true\"", await applicant.SaveAcademics());
        Assert.Equal("100", applicant.Column("amount"));
    }

    [Fact]
    public async Task FailedPayUPaymentsEndOnTheFailurePage()
    {
        var applicant = await Applicant.Register();
        // A hash signed with the wrong salt lands on the failure page, just as a failure status
        // does.
        string page = await applicant.PayWithPayU("success", "wrong-salt");
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        Assert.Contains("Your payment was not completed.", page);
        await applicant.PayWithPayU("failure");
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        // Posting a status directly to the failure page shows that status back.
        page = await applicant.Browser.Post("/Home/failurepayment", ("status", "failure"));
        Assert.Contains("<b id=\"status\">failure</b>", page);
        Assert.Equal("failure", applicant.Column("vpcmessage"));
        // Neither failure moves the applicant past stage 1.
        Assert.Equal("1", applicant.Stage);
    }

    // Paytm posts back the transaction's fields with a checksum of them, signed with the merchant key.
    private static (string, string)[] PaytmCallback(Dictionary<string, string> sent, string status, string key = "TestPaytmMerchantKey")
    {
        var fields = new List<(string, string)>
        {
            ("MID", sent["MID"]), ("ORDERID", sent["ORDER_ID"]), ("STATUS", status), ("TXNID", "PT" + sent["ORDER_ID"]), ("TXNAMOUNT", sent["TXN_AMOUNT"]),
            ("PAYMENTMODE", "UPI"), ("CURRENCY", "INR"), ("TXNDATE", "2026-12-10 10:00:00"), ("RESPCODE", "01"), ("RESPMSG", status),
            ("GATEWAYNAME", "ICICI"), ("BANKTXNID", "777"), ("BANKNAME", "ICICI"), ("MERC_UNQ_REF", sent["MERC_UNQ_REF"]),
        };
        // The checksum is HMAC-SHA256 with the merchant key over the values, sorted by field name
        // in ordinal order and joined by pipes, then Base64-encoded. CHECKSUMHASH is added after
        // signing, so it is not part of the signed text.
        string signed = string.Join("|", fields.OrderBy(f => f.Item1, StringComparer.Ordinal).Select(f => f.Item2));
        fields.Add(("CHECKSUMHASH", Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(signed)))));
        return fields.ToArray();
    }

    [Fact]
    public async Task PaytmFormAndCallbacks()
    {
        var applicant = await Applicant.Register();
        Assert.Contains("onclick=\"pay('/Home/PaymentPT')\"", await applicant.Browser.Get("/apply"));
        string form = await applicant.Browser.Post("/Home/PaymentPT");
        Assert.Contains("action='https://securegw-stage.paytm.in/order/process?orderid=" + applicant.AppNo, form);
        var sent = Applicant.HiddenFields(form);
        // Paytm order ids are the application number followed by four digits.
        Assert.Matches("^" + applicant.AppNo + "\\d{4}$", sent["ORDER_ID"]);
        Assert.Equal("1500", sent["TXN_AMOUNT"]);
        Assert.NotEmpty(sent["CHECKSUMHASH"]);

        await applicant.Browser.Post("/Home/responsepaymentpt", PaytmCallback(sent, "TXN_FAILURE"));
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        Assert.Equal("1", applicant.Stage);
        // A success whose checksum was made with another key is rejected like a failed payment.
        await applicant.Browser.Post("/Home/responsepaymentpt", PaytmCallback(sent, "TXN_SUCCESS", "another-key"));
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        Assert.Equal("1", applicant.Stage);
        await applicant.Browser.Post("/Home/responsepaymentpt", PaytmCallback(sent, "TXN_SUCCESS"));
        Assert.Equal("/apply", applicant.Browser.Address.AbsolutePath);
        Assert.Equal("2", applicant.Stage);
        // The stored transaction number is the callback's TXNID, which is PT plus the order id.
        Assert.Equal("PT" + sent["ORDER_ID"], applicant.Column("transactionNo"));
    }

    [Fact]
    public async Task PaytmTestPaymentIsForAnAmountOfOne()
    {
        var browser = new Browser();
        Assert.Contains("fetch(\"/Home/PaymentPTTest\"", await browser.Get("/Home/PaytmTest"));
        var sent = Applicant.HiddenFields(await browser.Post("/Home/PaymentPTTest"));
        // The Paytm test page posts a fixed amount of 1 with an order id that starts with cus.
        Assert.Equal("1", sent["TXN_AMOUNT"]);
        Assert.StartsWith("cus", sent["ORDER_ID"]);
    }
}
