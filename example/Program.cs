/*
 * Command-line driver for the licence library: the first argument picks one action on a new
 * LicenceManager, and the result is printed to the console. "status" dumps the current licence and
 * its countdown, "register" checks a key and then stores it, "serve" runs a LicenceServer until
 * the process is killed, and "notify" runs both mail notifications. The exit code is 0 when an
 * action ran and 2 when the arguments matched no case.
 */
using System;
using System.Threading;
using Mivolix.PrintAdmin.Licence;

namespace Example
{
    /// <summary>
    /// Does the host program's part: calls the licence library on the database of App.config.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var manager = new LicenceManager();
            // With no arguments the switch sees the empty string, which falls through to the usage
            // message.
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "status":
                    manager.CurrentLicence.Dump();
                    Console.WriteLine("CountDownDays: {0}", manager.CountDownDays);
                    Console.WriteLine("ExpiredDate: {0:yyyy-MM-dd}", manager.ExpiredDate);
                    Console.WriteLine("IsActive: {0}", manager.IsActive);
                    Console.WriteLine("IsLicensViolations: {0}", manager.IsLicensViolations);
                    return 0;

                // The when clause sends "register" without a key, or with extra arguments, to the
                // usage case.
                case "register" when args.Length == 2:
                    Console.WriteLine("IsValidateLicence: {0}", manager.IsValidateLicence(args[1]));
                    // UpdateLicence runs whatever IsValidateLicence printed, so the output shows
                    // both verdicts side by side.
                    Console.WriteLine("UpdateLicence: {0}", manager.UpdateLicence(args[1]));
                    return 0;

                case "serve":
                    using (new LicenceServer())
                    {
                        Console.WriteLine("serving");
                        // The sleep never returns, so the server stays up until the process is
                        // killed, as ProbeTests does to the child process.
                        Thread.Sleep(Timeout.Infinite);
                    }
                    return 0;

                case "notify":
                    manager.SendExpireNotifyMail();
                    Console.WriteLine("SendExpireNotifyMail: SendMailTime {0}", manager.GetCurrentLicenceKey().SendMailTime);
                    Console.WriteLine("WriteAndNotifySystemLog: {0}", manager.WriteAndNotifySystemLog());
                    return 0;

                default:
                    Console.Error.WriteLine("usage: example status | register KEY | serve | notify");
                    return 2;
            }
        }
    }
}
