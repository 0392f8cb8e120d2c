/*
 * Looks up the machine-wide license for a fixed company, product and version, and prints its
 * expiry and whether it checks as valid. It stops early when no license is present.
 */
using System;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;

namespace CheckLicense
{
    /// <summary>
    /// Checks the trial license that "TrialLicense.exe -install" wrote, as the main application does.
    /// </summary>
    class Program
    {
        private const string Company = "Agilent Technologies, Inc.";
        private const string Version = "B.05.01";

        static void Main()
        {
            // Exists is checked first, so Expires and CheckLicense are only reached when a license
            // file is there.
            if (!License.Exists(Company, License.Product, Version))
            {
                Console.WriteLine("No license found.");
                return;
            }
            Console.WriteLine("Expires: {0:s}", License.Expires(Company, License.Product, Version));
            Console.WriteLine("Valid: {0}", License.CheckLicense(Company, License.Product, Version, License.Container));
        }
    }
}
