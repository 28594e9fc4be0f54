/*
 * Sends one e-mail built from the public fields through an SmtpClient that uses the application's
 * mail settings; send reports success or the error message as text instead of throwing.
 */
using System;
using System.Net.Mail;

namespace bratalix.Gutils
{
    public class Mailer
    {
        public bool is_html;
        public string fromname = "";
        public string fromaddress = "";
        public string body = "";
        public string toaddress = "";
        public string subject = "";
        public string cc = "";
        public string bcc = "";

        public string send()
        {
            try
            {
                using (MailMessage message = new MailMessage())
                {
                    message.From = new MailAddress(fromaddress, fromname);
                    addAll(message.To, toaddress);
                    addAll(message.CC, cc);
                    addAll(message.Bcc, bcc);
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = is_html;
                    new SmtpClient().Send(message);
                }
                return "Mail Sent";
            }
            catch (Exception ex)
            {
                // Bad addresses and SMTP failures both end here, so the returned text is the only
                // sign that sending failed.
                return ex.Message;
            }
        }

        private void addAll(MailAddressCollection list, string addresses)
        {
            foreach (string address in (addresses ?? "").Split(','))
            {
                if (address.Trim() != "")
                {
                    list.Add(address.Trim());
                }
            }
        }
    }
}
