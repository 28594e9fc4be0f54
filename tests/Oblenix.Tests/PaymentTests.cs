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
        string signed = string.Join("|", new[] { "key", "txnid", "amount", "productinfo", "firstname", "email", "udf1", "udf2", "udf3", "udf4" }.Select(f => sent[f])) + "|||||||eCwWELxi";
        Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(signed))), sent["hash"]);

        await applicant.PayWithPayU();
        Assert.Equal("/apply", applicant.Browser.Address.AbsolutePath);
        Assert.StartsWith("?student_id=", applicant.Browser.Address.Query);
        Assert.Equal("2", applicant.Stage);
        string transaction = applicant.Column("transactionNo");
        Assert.Equal(20, transaction.Length);
        string print = await new Browser().Get("/Home/printform" + applicant.Browser.Address.Query);
        Assert.Contains("<th>Transaction number</th><td>" + transaction + "</td>", print);
    }

    [Fact]
    public async Task FailedPayUPaymentsEndOnTheFailurePage()
    {
        var applicant = await Applicant.Register();
        string page = await applicant.PayWithPayU("success", "wrong-salt");
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        Assert.Contains("Your payment was not completed.", page);
        await applicant.PayWithPayU("failure");
        Assert.Equal("/Home/failurepayment", applicant.Browser.Address.AbsolutePath);
        page = await applicant.Browser.Post("/Home/failurepayment", ("status", "failure"));
        Assert.Contains("<b id=\"status\">failure</b>", page);
        Assert.Equal("failure", applicant.Column("vpcmessage"));
        Assert.Equal("1", applicant.Stage);
    }

    private static (string, string)[] PaytmCallback(Dictionary<string, string> sent, string status)
    {
        return new[]
        {
            ("MID", sent["MID"]), ("ORDERID", sent["ORDER_ID"]), ("STATUS", status), ("TXNID", "PT" + sent["ORDER_ID"]), ("TXNAMOUNT", sent["TXN_AMOUNT"]),
            ("PAYMENTMODE", "UPI"), ("CURRENCY", "INR"), ("TXNDATE", "2026-12-10 10:00:00"), ("RESPCODE", "01"), ("RESPMSG", status),
            ("GATEWAYNAME", "ICICI"), ("BANKTXNID", "777"), ("BANKNAME", "ICICI"), ("CHECKSUMHASH", sent["CHECKSUMHASH"]), ("MERC_UNQ_REF", sent["MERC_UNQ_REF"]),
        };
    }

    [Fact]
    public async Task PaytmFormAndCallbacks()
    {
        var applicant = await Applicant.Register();
        Assert.Contains("onclick=\"pay('/Home/PaymentPT')\"", await applicant.Browser.Get("/apply"));
        string form = await applicant.Browser.Post("/Home/PaymentPT");
        Assert.Contains("action='https://securegw-stage.paytm.in/order/process?orderid=" + applicant.AppNo, form);
        var sent = Applicant.HiddenFields(form);
        Assert.Matches("^" + applicant.AppNo + "\\d{4}$", sent["ORDER_ID"]);
        Assert.Equal("1500", sent["TXN_AMOUNT"]);
        Assert.NotEmpty(sent["CHECKSUMHASH"]);

        await applicant.Browser.Post("/Home/responsepaymentpt", PaytmCallback(sent, "TXN_FAILURE"));
        Assert.Equal("1", applicant.Stage);
        await applicant.Browser.Post("/Home/responsepaymentpt", PaytmCallback(sent, "TXN_SUCCESS"));
        Assert.Equal("/apply", applicant.Browser.Address.AbsolutePath);
        Assert.Equal("2", applicant.Stage);
        Assert.Equal("PT" + sent["ORDER_ID"], applicant.Column("transactionNo"));
    }

    [Fact]
    public async Task PaytmTestPaymentIsForAnAmountOfOne()
    {
        var browser = new Browser();
        Assert.Contains("fetch(\"/Home/PaymentPTTest\"", await browser.Get("/Home/PaytmTest"));
        var sent = Applicant.HiddenFields(await browser.Post("/Home/PaymentPTTest"));
        Assert.Equal("1", sent["TXN_AMOUNT"]);
        Assert.StartsWith("cus", sent["ORDER_ID"]);
    }
}
