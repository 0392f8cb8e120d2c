/*
 * Console entry point that installs or removes the trial license with fixed company, product,
 * version and container values, reporting the outcome through the exit code. Exit 0 means success
 * or an existing license, 1 a missing or unknown argument, 2 an IO failure during install and 3 an
 * IO or access failure during uninstall; other exceptions are printed and rethrown.
 */
using System;
using System.Globalization;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative
{
    internal class Program
    {
        static int Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return 1;
            }

            // The comparison is exact and case-sensitive, so "-Install" falls through to exit code
            // 1.
            if (String.Compare(args[0], "-install") == 0)
            {
                return Install();
            }

            if (String.Compare(args[0], "-uninstall") == 0)
            {
                return Uninstall();
            }

            return 1;
        }

        private static int Install()
        {
            // Any existing file counts as installed, even one that is expired or fails its
            // signature check.
            if (License.Exists(
                "Agilent Technologies, Inc.",
                "MassHunter Quantitative Analysis",
                "B.05.01"))
            {
                Console.Out.WriteLine("License already exists.");
                return 0;
            }

            try
            {
                // Overwriting is off, so a file created after the Exists check causes an
                // IOException and exit code 2. The expiration string is parsed with the invariant
                // culture, and the duration is 90 days.
                License.InstallTrialLicense(
                    "Agilent Technologies, Inc.",
                    "MassHunter Quantitative Analysis",
                    "B.05.01",
                    "Agilent_QuantAnalysis",
                    DateTime.Parse("2013-07-01", CultureInfo.InvariantCulture),
                    new TimeSpan(90, 0, 0, 0),
                    false);
                return 0;
            }
            catch (System.IO.IOException e)
            {
                Console.Error.WriteLine(e);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // The bare throw keeps the original stack trace, and the exception then ends the
                // process as unhandled.
                throw;
            }
        }

        private static int Uninstall()
        {
            try
            {
                // A missing key container or file is not an error, so uninstalling twice still
                // returns 0.
                License.UninstallTrialLicense(
                    "Agilent Technologies, Inc.",
                    "MassHunter Quantitative Analysis",
                    "B.05.01",
                    "Agilent_QuantAnalysis");
                return 0;
            }
            catch (System.IO.IOException e)
            {
                Console.Error.WriteLine(e);
                return 3;
            }
            catch (UnauthorizedAccessException e)
            {
                Console.Error.WriteLine(e);
                return 3;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                throw;
            }
        }
    }
}
