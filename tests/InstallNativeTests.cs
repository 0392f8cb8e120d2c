/*
 * Runs InstallNative.exe as its own Mono process over a temporary folder that holds two copied
 * assemblies. It checks that install leaves a native image beside each assembly and appends to a
 * shared log, that uninstall removes both images, and that bad arguments print only the usage
 * text.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// InstallNative.exe as users run it, with the ngen.exe stand-in in Mono's runtime folder.
    /// </summary>
    public class InstallNativeTests
    {
        private const string Exe = "InstallNative.exe";
        /// <summary>
        /// Install output must begin with this line of equals signs, and usage output must not
        /// contain it.
        /// </summary>
        private const string Banner = "==============================================================";

        [Fact]
        public void InstallBuildsNativeImagesAndUninstallRemovesThem()
        {
            // A fresh GUID-named folder keeps each run apart, and the finally block deletes it
            // with everything inside.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string built = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(built, "TrialLicense.exe"), Path.Combine(folder, "A.exe"));
            File.Copy(Path.Combine(built, Exe), Path.Combine(folder, "B.exe"));
            string log = Path.Combine(Path.GetTempPath(), "install_quant.log");
            // The log may already hold text from earlier runs, so its old content is kept to check
            // that install only appends.
            string before = File.Exists(log) ? File.ReadAllText(log) : "";
            try
            {
                string output = new Run(Exe, "install", folder, "A.exe", "B.exe").Output;
                Assert.StartsWith(Banner, output);
                Assert.Contains("Installing A.exe...", output);
                Assert.Contains("Installing B.exe...", output);
                Assert.True(File.Exists(Path.Combine(folder, "A.exe.so")));
                Assert.True(File.Exists(Path.Combine(folder, "B.exe.so")));
                string after = File.ReadAllText(log);
                Assert.StartsWith(before, after);
                // Only the part past the old length is searched, so A.exe must appear in what this
                // run added.
                Assert.Contains("A.exe", after.Substring(before.Length));

                output = new Run(Exe, "uninstall", folder, "A.exe", "B.exe").Output;
                Assert.Contains("Uninstalling A.exe...", output);
                Assert.Contains("Uninstalling B.exe...", output);
                Assert.False(File.Exists(Path.Combine(folder, "A.exe.so")));
                Assert.False(File.Exists(Path.Combine(folder, "B.exe.so")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TooFewArgumentsOrUnknownModeShowUsage()
        {
            // There are two cases: a known mode with only two arguments, and an unknown mode with
            // three.
            foreach (string[] args in new[] { new[] { "install", "folder" }, new[] { "build", "folder", "A.exe" } })
            {
                string output = new Run(Exe, args).Output;
                Assert.StartsWith("Usage: InstallNative.exe install/uninstall", output);
                Assert.DoesNotContain(Banner, output);
            }
        }
    }
}
