/*
 * Holds the SMTP host, port and sender address read from appSettings keys.
 */
using System.Configuration;
using System.Globalization;

namespace Mivolix.PrintAdmin.SendMail.Model
{
    /// <summary>
    /// SMTPサーバーの設定（設定ファイルのappSettingsから読む）
    /// </summary>
    public class SmtpSetting
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string From { get; set; }

        /// <summary>
        /// 設定ファイルから読み込みます。
        /// </summary>
        public static SmtpSetting Load()
        {
            // The settings are read again on each Load call, so changes to the configuration are
            // picked up by the next send.
            var settings = ConfigurationManager.AppSettings;
            return new SmtpSetting
            {
                Host = settings["SmtpHost"],
                Port = int.Parse(settings["SmtpPort"], CultureInfo.InvariantCulture),
                From = settings["MailFrom"]
            };
        }
    }
}
