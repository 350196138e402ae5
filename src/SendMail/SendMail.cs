/*
 * Sends one plain-text mail to a list of recipients through the SMTP server named in
 * configuration. Settings are loaded on each call, and the message and client are disposed when
 * the send finishes or fails.
 */
using System.Net.Mail;
using Mivolix.PrintAdmin.SendMail.Model;

namespace Mivolix.PrintAdmin.SendMail
{
    /// <summary>
    /// メール送信
    /// </summary>
    public class SendMail
    {
        /// <summary>
        /// テキストメールを送信します。
        /// </summary>
        /// <param name="to">宛先</param>
        /// <param name="subject">件名</param>
        /// <param name="body">本文</param>
        public void SendTextMail(string[] to, string subject, string body)
        {
            SmtpSetting setting = SmtpSetting.Load();
            using (var message = new MailMessage { From = new MailAddress(setting.From), Subject = subject, Body = body })
            using (var client = new SmtpClient(setting.Host, setting.Port))
            {
                // All recipients go on a single message, so one send reaches every address.
                foreach (string address in to)
                {
                    message.To.Add(address);
                }
                // A send failure propagates to the caller as an exception.
                client.Send(message);
            }
        }
    }
}
