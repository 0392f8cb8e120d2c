// Stand-in for the .NET Framework's native image generator (ngen.exe), which Mono does not
// have. It takes only the two forms that InstallNative passes: "install <file>" hands on to
// Mono's own ahead-of-time compiler, which leaves the native image <file>.so beside the
// assembly, and "uninstall <file>" deletes that image.
using System;
using System.Diagnostics;
using System.IO;

namespace Ngen
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "install")
            {
                using (Process aot = Process.Start(new ProcessStartInfo("mono", "--aot \"" + args[1] + "\"") { UseShellExecute = false }))
                {
                    aot.WaitForExit();
                    return aot.ExitCode;
                }
            }

            if (args.Length == 2 && args[0] == "uninstall")
            {
                string image = args[1] + ".so";
                if (!File.Exists(image))
                {
                    Console.WriteLine("{0} has no native image.", args[1]);
                    return 1;
                }
                File.Delete(image);
                Console.WriteLine("Deleted the native image {0}.", image);
                return 0;
            }

            Console.WriteLine("Usage: ngen install|uninstall <assembly>");
            return 1;
        }
    }
}
