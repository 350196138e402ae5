using Mivolix.PrintAdmin.Licence;
using Mivolix.PrintAdmin.Licence.Model;
using Xunit;

namespace Tests
{
    public class LicenceEncodingTests
    {
        [Fact]
        public void ServerAndLocalKeysReadBackWithTheSameFields()
        {
            foreach (LicenceData.Host host in new[] { LicenceData.Host.Server, LicenceData.Host.Local })
            {
                LicenceData licence = TestDatabase.NewLicence(4242, l =>
                {
                    l.maxUsers = 25;
                    l.maxPrinters = 7;
                    l.PeriodUnit = PeriodUnit.Month;
                    l.PeriodValue = 18;
                    l.PeriodUnusable = false;
                    l.AvailableLdap = true;
                    l.UnlimitedFormat = false;
                });
                LicenceKey key = LicenceEncoding.CreateLicenceKey(licence, (int)host);

                LicenceData read = LicenceEncoding.GetLicenceData(new LicenceKey { Key = key.Key });

                Assert.Matches("^([A-Z2-7]{4}-){7}[A-Z2-7]{4}$", key.Key);
                Assert.Equal("SEJ0104242", key.SerialNumber);
                Assert.Equal(licence.ToBytes(), read.ToBytes());
                Assert.Equal("SEJ0104242", read.SerialNumber);
                Assert.Equal(25, read.MaxUsers.MaxCount);
                Assert.Equal(7, read.MaxPrinters.MaxCount);
                Assert.Equal(PeriodType.ExpiredTime, read.PeriodType);
                Assert.Equal(PeriodUnit.Month, read.PeriodUnit);
                Assert.Equal(18, read.PeriodValue);
                Assert.False(read.PeriodUnusable);
                Assert.True(read.AvailableLdap);
                Assert.False(read.Trial);
                Assert.False(read.UnlimitedFormat);
            }
        }
    }
}
