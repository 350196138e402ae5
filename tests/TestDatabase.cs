using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using Mivolix.PrintAdmin.Licence;
using Mivolix.PrintAdmin.Licence.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The test database of App.config, made anew from the shipped schema, and keys made as the
    /// key issuer makes them.
    /// </summary>
    internal static class TestDatabase
    {
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["PrintAdminDbContext"].ConnectionString; }
        }

        public static void Reset()
        {
            Execute("DROP TABLE IF EXISTS LicenceKeys; DROP TABLE IF EXISTS Users; " +
                    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        }

        public static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = new SQLiteConnection(ConnectionString))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                }
                command.ExecuteNonQuery();
            }
        }

        public static void SetSetupTime(DateTime setupTime)
        {
            Execute("UPDATE LicenceKeys SET SetupTime = @time", ("@time", setupTime.ToUniversalTime()));
        }

        public static void StoreKey(string key)
        {
            Execute("UPDATE LicenceKeys SET Key = @key", ("@key", key));
        }

        public static LicenceData NewLicence(ushort serial, Action<LicenceData> setup = null)
        {
            var licence = new LicenceData { SerialNumber = "SEJ01" + serial.ToString("D5"), Trial = false };
            setup?.Invoke(licence);
            return licence;
        }

        /// <summary>
        /// An ExpiredDate licence: the month is the type, the year and day share the unit and value bits.
        /// </summary>
        public static void SetExpiryDate(LicenceData licence, DateTime date)
        {
            int years = date.Year - 2013;
            licence.PeriodType = (PeriodType)date.Month;
            licence.PeriodUnit = (PeriodUnit)(years >> 4);
            licence.PeriodValue = ((years & 0x0F) << 5 | (date.Day - 1)) + 1;
        }

        public static string NewKey(ushort serial, Action<LicenceData> setup = null, LicenceData.Host host = LicenceData.Host.Server)
        {
            return LicenceEncoding.CreateLicenceKey(NewLicence(serial, setup), (int)host).Key;
        }
    }
}
