/*
 * Tests key registration through LicenceManager: a good key validates over the trial, storing a
 * key resets the row's notification state, and malformed keys, keys with a wrong serial, keys
 * already stored and expired keys are refused.
 */
using System;
using Mivolix.PrintAdmin.Licence;
using Mivolix.PrintAdmin.Licence.Model;
using Xunit;

namespace Tests
{
    public class RegisterTests
    {
        private readonly LicenceManager manager = new LicenceManager();

        public RegisterTests()
        {
            // Checks that the helper can resolve the other host's name before any test runs.
            Assert.NotNull(TestDatabase.OtherHost);
            TestDatabase.Reset();
        }

        [Fact]
        public void GoodKeyValidatesOverTheTrial()
        {
            Assert.True(manager.IsValidateLicence(TestDatabase.NewKey(10)));
        }

        [Fact]
        public void UpdateLicenceStoresTheKey()
        {
            // The row is marked as already notified with a mail time, so the test can check that
            // storing a key clears both.
            TestDatabase.Execute("UPDATE LicenceKeys SET IsNotifyExpired = 1, SendMailTime = @time", ("@time", DateTime.UtcNow));
            string key = TestDatabase.NewKey(11, l => { l.PeriodUnit = PeriodUnit.Month; l.PeriodValue = 1; });

            Assert.True(manager.UpdateLicence(key));

            LicenceKey row = manager.GetCurrentLicenceKey();
            Assert.Equal(("SEJ0100011", key, true, false, (DateTime?)null),
                (row.SerialNumber, row.Key, row.IsActive, row.IsNotifyExpired, row.SendMailTime));
            Assert.Equal("SEJ0100011", manager.CurrentLicence.SerialNumber);
            // A one-month key stored today counts the days to the same date next month.
            Assert.Equal((DateTime.Today.AddMonths(1) - DateTime.Today).Days, manager.CountDownDays);
        }

        [Fact]
        public void RefusedKeys()
        {
            Assert.False(manager.IsValidateLicence("not a key"));
            Assert.False(manager.UpdateLicence("not a key"));
            Assert.Null(manager.GetCurrentLicenceKey().Key);
            // A licence whose serial number does not follow the form of the other test keys must
            // not validate, even though it is a well-formed key.
            var noHeader = new LicenceData { SerialNumber = "ABC0100001", Trial = false };
            Assert.False(manager.IsValidateLicence(LicenceEncoding.CreateLicenceKey(noHeader, (int)LicenceData.Host.Server).Key));

            string stored = TestDatabase.NewKey(12);
            TestDatabase.StoreKey(stored);
            // The key already in the row must not validate again, while a new good key, checked
            // last, still does.
            Assert.False(manager.IsValidateLicence(stored));
            Assert.False(manager.IsValidateLicence(TestDatabase.NewKey(13, l => TestDatabase.SetExpiryDate(l, DateTime.Today.AddDays(-3)))));
            Assert.True(manager.IsValidateLicence(TestDatabase.NewKey(14)));
        }
    }
}
