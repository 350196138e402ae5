/*
 * Tests the licence mails against a local SMTP server that records what it receives. Each instance
 * starts the server on the configured SmtpPort and adds two administrators and one other user, so
 * the tests can check who gets each mail, which day sends it, and how the row's SendMailTime and
 * IsNotifyExpired change, including after a failed send.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Mivolix.PrintAdmin.Common.Exception;
using Mivolix.PrintAdmin.Licence;
using netDumbster.smtp;
using Xunit;

namespace Tests
{
    public class MailTests : IDisposable
    {
        /// <summary>
        /// The port comes from the same appSettings key that SmtpSetting reads, so library mail
        /// reaches this server.
        /// </summary>
        private readonly SimpleSmtpServer smtp = SimpleSmtpServer.Start(int.Parse(ConfigurationManager.AppSettings["SmtpPort"]));

        private readonly LicenceManager manager = new LicenceManager();

        public MailTests()
        {
            TestDatabase.Reset();
            // Two rows have RoleType 0 (Administrator) and one has 1, so the expected recipient
            // list shows the role filter at work.
            TestDatabase.Execute("INSERT INTO Users (Name, Email, RoleType) VALUES " +
                                 "('a', 'admin1@localhost', 0), ('b', 'admin2@localhost', 0), ('c', 'user@localhost', 1)");
        }

        /// <summary>
        /// Stopping the server frees the port for the next test instance.
        /// </summary>
        public void Dispose()
        {
            smtp.Dispose();
        }

        [Fact]
        public void WarningGoesToAdministratorsWithThirtyDaysLeft()
        {
            // Setup 60 days ago leaves 30 days, one of the days that sends a warning.
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-60));

            manager.SendExpireNotifyMail();

            MimeMessage mail = Assert.Single(Received());
            Assert.Equal(new[] { "admin1@localhost", "admin2@localhost" }, mail.To.Mailboxes.Select(to => to.Address));
            Assert.Equal("PrintAdminライセンスのお知らせ", mail.Subject);
            Assert.Contains("試用期限切れまで30日です。", mail.TextBody);
            Assert.Equal(DateTime.Today, manager.GetCurrentLicenceKey().SendMailTime?.Date);
        }

        [Fact]
        public void ExpiredNoticeGoesToAdministratorsWhenNoDayIsLeft()
        {
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-95));

            Assert.True(manager.WriteAndNotifySystemLog());

            MimeMessage mail = Assert.Single(Received());
            Assert.Equal(new[] { "admin1@localhost", "admin2@localhost" }, mail.To.Mailboxes.Select(to => to.Address));
            Assert.StartsWith("「PrintAdmin」は製品ご利用の際には", mail.TextBody);
            Assert.True(manager.GetCurrentLicenceKey().IsNotifyExpired);
        }

        [Fact]
        public void WarningOnlyOnTheThirtiethAndTenthDayOnceADay()
        {
            // At 29 days left no warning goes out; at 10 days left one does.
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-61));
            manager.SendExpireNotifyMail();
            Assert.Empty(Received());

            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-80));
            manager.SendExpireNotifyMail();
            Assert.Contains("試用期限切れまで10日です。", Assert.Single(Received()).TextBody);
            // A second call on the same day must not send again, because SendMailTime already
            // shows today.
            manager.SendExpireNotifyMail();
            Assert.Single(Received());
        }

        [Fact]
        public void ExpiredNoticeOnlyOnceAndOnlyWhenExpired()
        {
            // The first call, made before expiry, returns false and sends nothing. After expiry,
            // only the first call returns true.
            Assert.False(manager.WriteAndNotifySystemLog());
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-95));
            Assert.True(manager.WriteAndNotifySystemLog());
            Assert.False(manager.WriteAndNotifySystemLog());
            Assert.Single(Received());
        }

        [Fact]
        public void FailedSendsLeaveTheRowAsItWas()
        {
            // With the server stopped, every send fails.
            smtp.Stop();
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-60));
            Assert.Throws<PrintAdminMailSendException>(() => manager.SendExpireNotifyMail());
            // The failed send must leave SendMailTime unset, so the warning can be retried.
            Assert.Null(manager.GetCurrentLicenceKey().SendMailTime);

            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-95));
            // The expired notice still returns true, but IsNotifyExpired stays false because the
            // mail did not go out.
            Assert.True(manager.WriteAndNotifySystemLog());
            Assert.False(manager.GetCurrentLicenceKey().IsNotifyExpired);
        }

        private MimeMessage[] Received()
        {
            // Each received raw message is parsed with MimeKit so headers and the decoded body can
            // be checked.
            return smtp.ReceivedEmail
                .Select(mail => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data))))
                .ToArray();
        }
    }
}
