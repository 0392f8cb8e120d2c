/*
 * Runs the .NET runtime's ngen.exe to install or uninstall native images for assemblies in one
 * folder, and appends ngen's output to a log in the temp folder. Main wraps DoProcess and prints
 * any exception to standard error. DoProcess checks the arguments, finds ngen.exe, then runs one
 * ngen process per file and waits for each to finish before starting the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace InstallNative
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                DoProcess(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        private static void DoProcess(string[] args)
        {
            // At least three arguments are needed: the verb, the folder and one or more file
            // names. With two or fewer, usage is printed.
            if (2 >= args.Length)
            {
                Usage();
                return;
            }

            // The verb is matched ignoring case, so "INSTALL" and "Uninstall" are accepted.
            bool install = 0 == string.Compare(args[0], "install", StringComparison.InvariantCultureIgnoreCase);
            bool uninstall = 0 == string.Compare(args[0], "uninstall", StringComparison.InvariantCultureIgnoreCase);
            if (!install && !uninstall)
            {
                Usage();
                return;
            }
            string path = args[1];
            Console.WriteLine("==============================================================");
            Console.WriteLine("{0} .NET assemblies. Please do not close this window.", install ? "Installling" : "Uninstalling");
            Console.WriteLine("==============================================================");

            // ngen.exe is taken from the directory of the runtime this process runs on.
            string ngenExePath = RuntimeEnvironment.GetRuntimeDirectory();
            ngenExePath = Path.Combine(ngenExePath, "ngen.exe");
            if (!File.Exists(ngenExePath))
            {
                Console.Error.WriteLine("{0} not found.", ngenExePath);
                return;
            }
            // The second argument, true, opens the log for appending, so output from earlier runs
            // is kept.
            using (StreamWriter logfile = new StreamWriter(Path.Combine(Path.GetTempPath(), "install_quant.log"), true))
            {
                for (int i = 2; i < args.Length; ++i)
                {
                    // For example, folder C:\app and name Foo.dll give C:\app\Foo.dll.
                    string file = Path.Combine(path, args[i]);
                    Console.WriteLine("{0} {1}...", install ? "Installing" : "Uninstalling", args[i]);

                    Process proc = new Process();
                    proc.StartInfo.FileName = ngenExePath;
                    // Quotes are removed from the path and the path is then wrapped in quotes, so
                    // a path with spaces stays one argument, e.g. install "C:\app\Foo.dll".
                    proc.StartInfo.Arguments = (install ? "install" : "uninstall") + " \"" + file.Replace("\"", "") + "\"";
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    // Redirecting output requires UseShellExecute to be false.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.OutputDataReceived += (sender, e) =>
                    {
                        // Each line is flushed at once, so the log keeps ngen's output even if the
                        // tool is killed midway. Both handlers lock the writer, as the output and
                        // error lines arrive on separate threads.
                        lock (logfile)
                        {
                            logfile.WriteLine(e.Data);
                            logfile.Flush();
                        }
                    };
                    proc.ErrorDataReceived += (sender, e) =>
                    {
                        lock (logfile)
                        {
                            logfile.WriteLine(e.Data);
                            logfile.Flush();
                        }
                    };
                    proc.Start();
                    // Asynchronous reading can begin only after Start, and only on streams that
                    // are redirected.
                    proc.BeginErrorReadLine();
                    proc.BeginOutputReadLine();
                    // Blocks with no timeout until ngen exits, so the files are processed strictly
                    // one at a time.
                    proc.WaitForExit();
                    proc.Dispose();
                }
            }
        }

        private static void Usage()
        {
            Console.WriteLine("Usage: {0} install/uninstall <assemblyFiles>",
                Path.GetFileName(typeof(Program).Assembly.Location));
        }
    }
}
