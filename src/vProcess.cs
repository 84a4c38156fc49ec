/*
 * Runs an external compiler as a hidden child process and hands its output and a build log back
 * through ref parameters. Returns false only if starting or reading the process throws.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BLL
{
    public static class vProcess
    {
        public static bool Compile(String compiler, String args,
            String filename, 
            ref String stdout, ref String stderr, bool writeOutput, 
            ref String log)
        {
            try
            {
                // The log path replaces the extension, so "a.cs" gives "a.log", and it reaches the
                // compiler through a /log switch.
                String strLogFile = Path.ChangeExtension(filename, ".log");
                args += " /log:\"" + strLogFile + "\" ";
                ProcessStartInfo proc = new ProcessStartInfo(compiler);
                proc.Arguments = args;
                proc.CreateNoWindow = true;
                proc.UseShellExecute = false;
                proc.RedirectStandardOutput = true;
                proc.RedirectStandardError = true;
                Process p = Process.Start(proc);

                // Standard error is read alongside, so neither full pipe blocks the compiler.
                var stderrRead = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();


                stderr = stderrRead.Result;


                // The caller's stdout ends up as standard output followed by standard error.
                stdout += stderr;

                p.WaitForExit();
                p.Dispose();
                // An existing log file replaces whatever log held. The command line is then
                // appended with no separator, followed by the output when writeOutput is set.
                if (File.Exists(strLogFile))
                    log = File.ReadAllText(strLogFile);
                log += compiler + " " + proc.Arguments;
                if (writeOutput)
                    log += stdout;

            }
            catch (Exception e)
            {
                log += string.IsNullOrEmpty(e.Message) ? "compiler exception" : e.Message;
                return false;
            }
            return true;
        }
    }
}
