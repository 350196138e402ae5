/*
 * Tests how LicenceManager derives status from the single stored licence row: the trial on a fresh
 * database, activation and violation flags, and the countdown and expiry date for each period
 * kind. xUnit builds a new instance for each test, so the constructor resets the database before
 * every test.
 */
using System;
using Mivolix.PrintAdmin.Licence;
using Mivolix.PrintAdmin.Licence.Model;
using Xunit;

namespace Tests
{
    public class LicenceStatusTests
    {
        private readonly LicenceManager manager = new LicenceManager();

        public LicenceStatusTests()
        {
            TestDatabase.Reset();
        }

        [Fact]
        public void FreshDatabaseHoldsTheTrial()
        {
            Assert.True(manager.CurrentLicence.Trial);
            Assert.Equal(90, manager.CountDownDays);
            // A 90-day trial set up today expires on day 89 from today, because the setup day
            // counts as the first day.
            Assert.Equal(DateTime.Today.AddDays(89), manager.ExpiredDate);
            LicenceKey row = manager.GetCurrentLicenceKey();
            Assert.Null(row.Key);
            Assert.Equal(DateTime.Today, row.SetupTime.Date);
        }

        [Fact]
        public void ActivationAndViolationState()
        {
            TestDatabase.StoreKey(TestDatabase.NewKey(5));
            manager.IsActive = false;
            Assert.False(manager.IsActive);
            manager.IsActive = true;
            Assert.True(manager.IsActive);
            Assert.False(manager.IsLicensViolations);
            Assert.False(manager.CurrentLicence.Trial);

            // A violation is expected to deactivate, clear the stored key and fall back to the
            // trial licence.
            manager.UpdateLicensViolations();

            Assert.True(manager.IsLicensViolations);
            Assert.False(manager.IsActive);
            Assert.Null(manager.GetCurrentLicenceKey().Key);
            Assert.True(manager.CurrentLicence.Trial);
        }

        [Fact]
        public void CountDownFollowsSetupTimeAndPeriod()
        {
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-60));
            // Setup 60 days ago leaves 90 - 60 = 30 days.
            Assert.Equal(30, manager.CountDownDays);
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-95));
            // Setup 95 days ago is past the trial, and the countdown is expected to stop at 0
            // instead of going negative.
            Assert.Equal(0, manager.CountDownDays);
            Assert.Equal(0, LicenceManager.CalcCountDownDays(DateTime.Today.AddDays(-2)));

            TestDatabase.SetSetupTime(DateTime.Now);
            TestDatabase.StoreKey(TestDatabase.NewKey(6, l => { l.PeriodUnit = PeriodUnit.Year; l.PeriodValue = 1; }));
            // A one-year key counts from the setup time, so the days left equal the length of the
            // coming year, 365 or 366.
            Assert.Equal((DateTime.Today.AddYears(1) - DateTime.Today).Days, manager.CountDownDays);
            Assert.Equal(DateTime.Today.AddYears(1).AddDays(-1), manager.ExpiredDate);
            TestDatabase.StoreKey(TestDatabase.NewKey(6, l => { l.PeriodUnit = PeriodUnit.Month; l.PeriodValue = 2; }));
            Assert.Equal((DateTime.Today.AddMonths(2) - DateTime.Today).Days, manager.CountDownDays);
            Assert.Equal(DateTime.Today.AddMonths(2).AddDays(-1), manager.ExpiredDate);
            TestDatabase.StoreKey(TestDatabase.NewKey(6, l => TestDatabase.SetExpiryDate(l, DateTime.Today.AddDays(40))));
            // An explicit date 40 days ahead gives 41 days left, because the end date itself is
            // counted.
            Assert.Equal(41, manager.CountDownDays);
            Assert.Equal(DateTime.Today.AddDays(40), manager.ExpiredDate);
            TestDatabase.StoreKey(TestDatabase.NewKey(6, l => l.PeriodType = PeriodType.None));
            // A key with no period type gives no countdown and no expiry date.
            Assert.Null(manager.CountDownDays);
            Assert.Null(manager.ExpiredDate);
        }

        [Fact]
        public void NotifiedRowOrFutureSetupCountsZeroButKeepsTheDate()
        {
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(-10));
            // With the row marked as notified, the countdown is expected to be 0, while the date
            // still follows from setup: 89 - 10 = 79 days ahead.
            TestDatabase.Execute("UPDATE LicenceKeys SET IsNotifyExpired = 1");
            Assert.Equal(0, manager.CountDownDays);
            Assert.Equal(DateTime.Today.AddDays(79), manager.ExpiredDate);

            TestDatabase.Execute("UPDATE LicenceKeys SET IsNotifyExpired = 0");
            // A setup time 10 days in the future also counts 0, with the date at 89 + 10 = 99 days
            // ahead.
            TestDatabase.SetSetupTime(DateTime.Now.AddDays(10));
            Assert.Equal(0, manager.CountDownDays);
            Assert.Equal(DateTime.Today.AddDays(99), manager.ExpiredDate);
        }
    }
}
