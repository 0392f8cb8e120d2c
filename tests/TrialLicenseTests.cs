/*
 * Tests the trial license from two sides. TrialLicenseCommandTests runs TrialLicense.exe and
 * CheckLicense.exe as processes and inspects the file they leave. LicenseTests calls the License
 * class directly under its own names. Both touch license files under CommonApplicationData, so
 * each command test begins with -uninstall, and LicenseTests removes its license in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using Xunit;

namespace Tests
{
    /// <summary>
    /// TrialLicense.exe as users run it. Every test starts from -uninstall, since all of them
    /// share the one machine-wide license file.
    /// </summary>
    public class TrialLicenseCommandTests
    {
        private const string Exe = "TrialLicense.exe";

        /// <summary>
        /// The license file under CommonApplicationData/company/product/B.05.01, or null.
        /// </summary>
        private static string LicenseFile()
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The company folder's name is not fixed here, so every folder under
            // CommonApplicationData is tried and the first that holds product/B.05.01/Product.LIC
            // wins; null means none does.
            return Directory.GetDirectories(common)
                .Select(company => Path.Combine(company, License.Product, "B.05.01", "Product.LIC"))
                .FirstOrDefault(File.Exists);
        }

        [Fact]
        public void InstallWritesSignedTrialOnce()
        {
            new Run(Exe, "-uninstall");
            Assert.Null(LicenseFile());

            Assert.Equal(0, new Run(Exe, "-install").ExitCode);
            string path = LicenseFile();
            Assert.NotNull(path);
            byte[] written = File.ReadAllBytes(path);
            XElement license = XDocument.Load(path).Root;
            Assert.NotEmpty(license.Element("User").Value);
            Assert.NotEmpty(license.Element("Install").Value);
            // The expiration must be 2013-07-01 whatever day the test runs, while Duration is an
            // ISO 8601 period of 90 days.
            Assert.StartsWith("2013-07-01T", license.Element("Expiration").Value);
            Assert.Equal("P90D", license.Element("Duration").Value);
            // The edited-duration test below relies on this XML-DSig Signature element being
            // present on the root.
            Assert.NotNull(license.Element(XName.Get("Signature", "http://www.w3.org/2000/09/xmldsig#")));

            Run again = new Run(Exe, "-install");
            Assert.Equal(0, again.ExitCode);
            Assert.Equal("License already exists.", again.Output.Trim());
            // A second install must leave the file unchanged byte for byte rather than rewrite it
            // with a new install time.
            Assert.Equal(written, File.ReadAllBytes(path));

            new Run(Exe, "-uninstall");
        }

        [Fact]
        public void UninstallRemovesLicenseAndCanRepeat()
        {
            new Run(Exe, "-uninstall");
            new Run(Exe, "-install");
            string path = LicenseFile();

            Assert.Equal(0, new Run(Exe, "-uninstall").ExitCode);
            Assert.False(File.Exists(path));
            // Uninstalling when no license is present still exits 0.
            Assert.Equal(0, new Run(Exe, "-uninstall").ExitCode);
        }

        [Fact]
        public void ExampleReportsTheEndedTrial()
        {
            new Run(Exe, "-uninstall");
            Assert.Equal("No license found.", new Run("CheckLicense.exe").Output.Trim());

            new Run(Exe, "-install");
            string output = new Run("CheckLicense.exe").Output;
            new Run(Exe, "-uninstall");
            // With the 2013 expiration past, the example finds the license yet reports it as not
            // valid.
            Assert.Contains("Expires: 2013-07-01T00:00:00", output);
            Assert.Contains("Valid: False", output);
        }

        [Fact]
        public void MissingOrUnknownArgumentExitsOne()
        {
            Assert.Equal(1, new Run(Exe).ExitCode);
            // Arguments match exactly, so wrong case or a missing leading dash exits 1.
            Assert.Equal(1, new Run(Exe, "-Install").ExitCode);
            Assert.Equal(1, new Run(Exe, "install").ExitCode);
        }
    }

    /// <summary>
    /// The License class's rules, always under the test's own names.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        private const string Company = "Test Company";
        private const string Product = "Test Product";
        private const string Version = "T.00.00";
        private const string Container = "Test_Container";

        private static string LicenseFile()
        {
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, Company, Product, Version, "Product.LIC");
        }

        private static void Install(DateTime expiration, TimeSpan duration)
        {
            License.InstallTrialLicense(Company, Product, Version, Container, expiration, duration, true);
        }

        private static bool Check()
        {
            return License.CheckLicense(Company, Product, Version, Container);
        }

        public void Dispose()
        {
            // xUnit creates a new instance for each test and disposes it afterwards, so no test
            // leaves its license behind for the next.
            License.UninstallTrialLicense(Company, Product, Version, Container);
        }

        [Fact]
        public void InstalledTrialIsValidUntilExpiry()
        {
            Install(DateTime.Now.AddDays(30), TimeSpan.FromDays(90));

            Assert.True(License.Exists(Company, Product, Version));
            Assert.True(Check());
        }

        [Fact]
        public void ExpiresIsTheEarlierOfExpirationAndInstallPlusDuration()
        {
            DateTime expiration = DateTime.Now.AddDays(10);
            Install(expiration, TimeSpan.FromDays(90));
            // An expiration 10 days out is earlier than install plus 90 days, so Expires returns
            // the expiration itself.
            Assert.Equal(expiration, License.Expires(Company, Product, Version));

            DateTime before = DateTime.Now;
            // Here install plus 1 day is earlier than a year out; the install time falls between
            // the two sampled Now values, so the expiry lies between each of them plus one day.
            Install(DateTime.Now.AddYears(1), TimeSpan.FromDays(1));
            DateTime? expires = License.Expires(Company, Product, Version);
            Assert.InRange(expires.Value, before.AddDays(1), DateTime.Now.AddDays(1));
        }

        [Fact]
        public void EditedDurationFailsTheSignature()
        {
            Install(DateTime.Now.AddDays(30), TimeSpan.FromDays(1));
            string text = File.ReadAllText(LicenseFile());
            Assert.Contains("<Duration>P1D</Duration>", text);
            // Changing P1D to P9D keeps the XML well formed but no longer matches the signature,
            // so Check fails although the license has not expired.
            File.WriteAllText(LicenseFile(), text.Replace("<Duration>P1D</Duration>", "<Duration>P9D</Duration>"));

            Assert.False(Check());
        }

        [Fact]
        public void PassedExpirationFails()
        {
            // An expiration one minute ago is already past, even though 90 days of duration
            // remain.
            Install(DateTime.Now.AddMinutes(-1), TimeSpan.FromDays(90));

            Assert.False(Check());
        }

        [Fact]
        public void MissingDurationGivesNoExpiry()
        {
            Install(DateTime.Now.AddDays(30), TimeSpan.FromDays(90));
            XDocument doc = XDocument.Load(LicenseFile());
            // Without Duration, Expires gives null rather than falling back to the expiration date
            // alone.
            doc.Root.Element("Duration").Remove();
            doc.Save(LicenseFile());

            Assert.Null(License.Expires(Company, Product, Version));
        }
    }
}
