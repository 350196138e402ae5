/*
 * Tests the network licence check between two hosts. One test starts the example program's server
 * inside another network namespace, on a separate database holding a key, and probes it from here.
 * The other runs a server on this host to check that it ignores its own host and holds its port.
 */
using System;
using System.Diagnostics;
using System.IO;
using Mivolix.PrintAdmin.Common.Exception;
using Mivolix.PrintAdmin.Licence;
using Xunit;

namespace Tests
{
    public class ProbeTests
    {
        /// <summary>
        /// The name of the network namespace that stands for a second machine.
        /// </summary>
        private readonly string otherHost = TestDatabase.OtherHost;

        public ProbeTests()
        {
            TestDatabase.Reset();
        }

        [Fact]
        public void ServerOnAnotherHostAnswersForItsKey()
        {
            string key = TestDatabase.NewKey(20);
            string folder = Directory.CreateTempSubdirectory().FullName;
            TestDatabase.CreateDatabase(Path.Combine(folder, "licence.db"), key);
            // The test depends on the example project having been built into this relative output
            // path.
            string example = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../example/bin/Debug/net10.0/example.dll"));
            // "ip netns exec" runs the server inside the other namespace, so it answers from
            // addresses that are not this host's.
            var start = new ProcessStartInfo("ip", $"netns exec {otherHost} dotnet {example} serve")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true
            };

            using (Process server = Process.Start(start))
            {
                try
                {
                    // Waiting for "serving" ensures the server is listening before the probe is
                    // sent.
                    Assert.Equal("serving", server.StandardOutput.ReadLine());
                    var manager = new LicenceManager();
                    // The remote key matches, so the probe is expected to succeed and the same key
                    // must be refused by UpdateLicence. A different key is expected to count as
                    // not in use elsewhere.
                    Assert.True(LicenceClient.ProbeSameLicence(key));
                    Assert.False(manager.IsExistedLicence(TestDatabase.NewKey(21)));
                    Assert.False(manager.UpdateLicence(key));
                }
                finally
                {
                    // Kill(true) also ends the dotnet child that "ip" started, not just the "ip"
                    // process.
                    server.Kill(true);
                    server.WaitForExit();
                }
            }
        }

        [Fact]
        public void ServerIgnoresItsOwnHostAndHoldsItsPort()
        {
            string key = TestDatabase.NewKey(22);
            TestDatabase.StoreKey(key);

            using (var server = new LicenceServer())
            {
                // The only server is on this host, so the probe must not report the stored key as
                // found.
                Assert.False(LicenceClient.ProbeSameLicence(key));
                // A second server while the first is running is expected to fail, because the port
                // is taken.
                Assert.Throws<PrintAdminException>(() => new LicenceServer());
                server.Dispose();
            }
        }
    }
}
