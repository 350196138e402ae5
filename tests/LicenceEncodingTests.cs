/*
 * Tests the licence encoding directly. Each licence-key host is checked to read back its own
 * fields, keys made for another host or damaged keys give null, each bit-field setter changes only
 * its own field, a date-type licence exposes its date, non-positive member counts mean unlimited,
 * and Dump prints the licence. TestDatabase helpers build licences and keys from a number and an
 * optional edit callback.
 */
using System;
using System.IO;
using Mivolix.PrintAdmin.Common.Exception;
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
            // Both host kinds must round-trip, so the same checks run once for each.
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
                // The licence is encoded for the host kind of the current iteration.
                LicenceKey key = LicenceEncoding.CreateLicenceKey(licence, (int)host);

                // Only the key string is passed in, so every field has to be rebuilt from the
                // string alone.
                LicenceData read = LicenceEncoding.GetLicenceData(new LicenceKey { Key = key.Key });

                // The key is eight dash-separated groups of four Base32 characters: 32 characters,
                // which at 5 bits each carry 160 bits.
                Assert.Matches("^([A-Z2-7]{4}-){7}[A-Z2-7]{4}$", key.Key);
                Assert.Equal("SEJ0104242", key.SerialNumber);
                // Equal byte forms show the whole payload survived the trip, including fields not
                // asserted below.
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
    
        [Fact]
        public void OtherHostAndDamagedKeysDoNotRead()
        {
            // A key created for host value 2 is expected to give null here.
            string otherHostKey = LicenceEncoding.CreateLicenceKey(TestDatabase.NewLicence(1), 2).Key;
            string key = TestDatabase.NewKey(1);
            // Changing only the first character to a different valid Base32 letter still has to
            // make the key unreadable.
            string damaged = (key[0] == 'A' ? "B" : "A") + key.Substring(1);

            Assert.Null(LicenceEncoding.GetLicenceData(new LicenceKey { Key = otherHostKey }));
            Assert.Null(LicenceEncoding.GetLicenceData(new LicenceKey { Key = damaged }));
            Assert.Null(LicenceEncoding.GetLicenceData(new LicenceKey { Key = "not a key" }));
            // A null key goes through LicenceManager and must raise the argument exception rather
            // than return null.
            Assert.Throws<PrintAdminArgumentException>(() => new LicenceManager().GetLicenceData(null));
        }

        [Fact]
        public void EachSetterChangesOnlyItsOwnBits()
        {
            var licence = new LicenceData();
            // These are the values a new LicenceData starts with. Each step below changes one
            // field and updates the expected tuple, so a setter that leaks into neighbouring bits
            // fails the next comparison.
            var expected = (Type: PeriodType.ExpiredTime, Unit: PeriodUnit.Day, Value: 90, Unusable: true, Ldap: false, Trial: true, Format: true);
            Assert.Equal(expected, Read(licence));
            Assert.Equal(2, licence.MaxPrinters.MaxCount);
            Assert.False(licence.MaxUsers.IsLimited);

            licence.PeriodType = PeriodType.None;
            expected.Type = PeriodType.None;
            Assert.Equal(expected, Read(licence));
            licence.PeriodUnit = PeriodUnit.Year;
            expected.Unit = PeriodUnit.Year;
            Assert.Equal(expected, Read(licence));
            // A PeriodValue of 512 is expected to be held in full; setting 1 afterwards checks
            // that the larger value's bits are cleared.
            licence.PeriodValue = 512;
            expected.Value = 512;
            Assert.Equal(expected, Read(licence));
            licence.PeriodValue = 1;
            expected.Value = 1;
            Assert.Equal(expected, Read(licence));
            licence.PeriodType = PeriodType.ExpiredTime;
            licence.PeriodUnit = PeriodUnit.Month;
            licence.PeriodUnusable = false;
            licence.AvailableLdap = true;
            licence.Trial = false;
            licence.UnlimitedFormat = false;
            // All four flags are switched at once, and the type and unit are set back, to check
            // that flags and period fields do not overlap.
            Assert.Equal((PeriodType.ExpiredTime, PeriodUnit.Month, 1, false, true, false, false), Read(licence));
            licence.PeriodUnusable = true;
            licence.AvailableLdap = false;
            licence.Trial = true;
            licence.UnlimitedFormat = true;
            Assert.Equal((PeriodType.ExpiredTime, PeriodUnit.Month, 1, true, false, true, true), Read(licence));
        }

        [Fact]
        public void DateKeyGivesItsPeriodDate()
        {
            var licence = new LicenceData();
            // SetExpiryDate is expected to switch the type to ExpiredDate and make the date
            // readable through PeriodDate.
            TestDatabase.SetExpiryDate(licence, new DateTime(2018, 3, 10));
            Assert.Equal(PeriodType.ExpiredDate, licence.PeriodType);
            Assert.Equal(new DateTime(2018, 3, 10), licence.PeriodDate);

            licence.PeriodType = PeriodType.ExpiredTime;
            Assert.Null(licence.PeriodDate);
            // With the type cast from raw value 2 and PeriodValue 31, PeriodDate is still expected
            // to be null.
            licence.PeriodType = (PeriodType)2;
            licence.PeriodValue = 31;
            Assert.Null(licence.PeriodDate);
        }

        [Fact]
        public void NonPositiveCountIsUnlimited()
        {
            // Zero and negative counts both read as unlimited, while a positive count is kept as
            // the maximum.
            Assert.False(new LicenceMemberCount(0).IsLimited);
            Assert.False(new LicenceMemberCount(-1).IsLimited);
            Assert.Equal(3, new LicenceMemberCount(3).MaxCount);

            // The three checks show that IsUnlimitedLdapUsers is expected to be true only with
            // LDAP on and no user limit.
            var licence = TestDatabase.NewLicence(7, l => l.AvailableLdap = true);
            Assert.True(licence.IsUnlimitedLdapUsers);
            licence.maxUsers = 5;
            Assert.False(licence.IsUnlimitedLdapUsers);
            licence.maxUsers = 0;
            licence.AvailableLdap = false;
            Assert.False(licence.IsUnlimitedLdapUsers);
        }

        [Fact]
        public void DumpPrintsTheLicence()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured, and the finally block restores it so later tests still
            // write to the real console.
            Console.SetOut(output);
            try
            {
                TestDatabase.NewLicence(42).Dump();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("SerialNumber:SEJ0100042", output.ToString());
            Assert.Contains("PeriodValue:90", output.ToString());
        }

        /// <summary>
        /// Gathers the seven bit-field values into one tuple, so a single Assert compares them all.
        /// </summary>
        private static (PeriodType, PeriodUnit, int, bool, bool, bool, bool) Read(LicenceData licence)
        {
            return (licence.PeriodType, licence.PeriodUnit, licence.PeriodValue, licence.PeriodUnusable,
                licence.AvailableLdap, licence.Trial, licence.UnlimitedFormat);
        }
    }
}
