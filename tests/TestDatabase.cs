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

        /// <summary>
        /// The network namespace of the other host that tests/run makes. Tests that probe the
        /// network ask for it first, so that they never run outside the namespaces.
        /// </summary>
        public static string OtherHost
        {
            get
            {
                return Environment.GetEnvironmentVariable("LICENCE_OTHER_NETNS")
                    ?? throw new InvalidOperationException("These tests probe the network: run them with tests/run.");
            }
        }

        public static void Reset()
        {
            Run(ConnectionString, Schema);
        }

        /// <summary>
        /// A database made from the schema at the given path, holding the given key.
        /// </summary>
        public static void CreateDatabase(string path, string key)
        {
            string connectionString = "Data Source=" + path;
            Run(connectionString, Schema);
            Run(connectionString, "UPDATE LicenceKeys SET Key = @key", ("@key", key));
        }

        public static void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            Run(ConnectionString, sql, parameters);
        }

        private static string Schema
        {
            get
            {
                return "DROP TABLE IF EXISTS LicenceKeys; DROP TABLE IF EXISTS Users; " +
                       File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            }
        }

        private static void Run(string connectionString, string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = new SQLiteConnection(connectionString))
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
