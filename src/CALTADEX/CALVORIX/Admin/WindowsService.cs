/*
 * Manages Windows services by running the sc command through cmd.exe in a hidden window. install,
 * stop, start and uninstall put sanitized values into quoted sc arguments and pass the started
 * process to monitorSC, which waits and throws on a nonzero exit code. query instead captures the
 * command's output and returns it without checking the exit code.
 */
using System;
using System.Diagnostics;

namespace CALTADEX.CALVORIX.Admin
{
    public static class WindowsService
    {

        /// <summary>
        /// Removes double quotes and line breaks so a value cannot close the quotes around it in
        /// the sc arguments. Null comes back as null, and string.Format then writes it as empty.
        /// </summary>
        static string sanitize (string value)
        {

            if (value == null)
                return value;

            return value.Replace("\"", "").Replace("\r", "").Replace("\n", "");

        }

        /// <summary>
        /// Takes ownership of the process and disposes it. It blocks until the process exits, and
        /// any exit code other than 0 throws with the code and the full command line.
        /// </summary>
        static void monitorSC (Process p)
        {

            using (p)
            {

                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    throw new WindowsServiceException(p.ExitCode, p.StartInfo.FileName + " " + p.StartInfo.Arguments + "\r\n\r\nExecution Failed, error code: " + p.ExitCode.ToString ());
                }

            }

        }

        public static void install (string serviceName, string exe)
        {

            monitorSC(Process.Start(new ProcessStartInfo ()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = string.Format("/C sc create \"{0}\" binpath= \"{1}\" start= auto", 
                    sanitize(serviceName), 
                    sanitize(exe)),
                FileName = "cmd.exe"
            }));

        }

        public static void stop(string serviceName)
        {

            monitorSC (Process.Start(new ProcessStartInfo ()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = string.Format("/C sc stop \"{0}\"", sanitize(serviceName)),
                FileName = "cmd.exe"
            }));

        }

        public static void start(string serviceName)
        {

            monitorSC (Process.Start(new ProcessStartInfo ()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = string.Format("/C sc start \"{0}\"", sanitize(serviceName)),
                FileName = "cmd.exe"
            }));

        }

        public static void uninstall(string serviceName)
        {

            monitorSC (Process.Start(new ProcessStartInfo ()
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = string.Format("/C sc delete \"{0}\"", sanitize(serviceName)),
                FileName = "cmd.exe"
            }));

        }

        public static string query(string serviceName)
        {

            using (Process p = new Process())
            {

                p.StartInfo = new ProcessStartInfo ()
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = string.Format("/C sc query \"{0}\"", sanitize(serviceName)),
                    FileName = "cmd.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };
  
                string msg = "";
                // Output lines arrive on a separate thread and are joined with CRLF between them.
                p.OutputDataReceived += (_, e) => msg += (msg.Length > 0 ? "\r\n" : "") + e.Data;

                p.Start();
                p.BeginOutputReadLine();
                // With no timeout, this also waits until the redirected output has been read, so
                // msg is complete here.
                p.WaitForExit();

                return msg;

            }

        }

    }

}
