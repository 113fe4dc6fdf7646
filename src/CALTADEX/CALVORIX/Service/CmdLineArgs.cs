/*
 * Turns the process command line into a secure folder path and a logging callback, then runs the
 * program either as a console host or under the Windows service controller. Arguments go through
 * TLCommandLineParser, which strips leading slashes and dashes, so /sf=X and -sf=X both set the
 * folder. In console mode Main passes both values to ServiceMain.start and then polls until Ctrl+C
 * or until the listener stops. Under the service controller, ServiceMain.OnStart parses the
 * arguments itself.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using CALTADEX.Kit;

namespace CALTADEX.CALVORIX.Service
{

    public class CmdLineArgs
    {
        public string secureFolder { get; private set; }
        public Action<string> logger { get; private set; }

        public static CmdLineArgs parse(string[] args)
        {
            // The executable's own path is removed from the arguments. value returns the first
            // matching key's value, or null when the key is absent, so a missing sf argument
            // leaves secureFolder null.
            var options = new TLCommandLineParser(Assembly.GetExecutingAssembly().Location, args);

            return new CmdLineArgs
            {
                secureFolder = options.value("sf", null),
                logger = fileLogger(options.value("log", null))
            };
        }

        public static Action<string> fileLogger(string logPath)
        {
            // The literal value console, as in /log=console, writes to standard output with no
            // timestamp and no archiving.
            if (logPath == "console")
                return (s) => Console.WriteLine(s);

            logPath = logPath ?? defaultLogPath();
            var logFolder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(logPath));
            if (!System.IO.Directory.Exists(logFolder))
                System.IO.Directory.CreateDirectory(logFolder);
            // The closure captures this counter, so each returned logger keeps its own count. The
            // size check runs on calls 0, 1000, 2000 and so on.
            var line = 0L;

            return msg =>
            {
                // Check the file size every 1000 lines and archive it once it exceeds 1MB
                if (line++ % 1000 == 0)
                {
                    var logFile = new FileInfo(logPath);
                    // Example: on call 1000, a 1.5 MB log.txt is renamed to
                    // log.txt.<ticks>.log-archive, and the next append creates a new file.
                    if (logFile.Exists && logFile.Length > (1_024 * 1_024))
                        logFile.MoveTo($"{logFile.FullName}.{DateTime.Now.Ticks}.log-archive");
                }

                // The newline goes before each message, so the file starts with a blank line and
                // has no trailing newline.
                File.AppendAllText(logPath, "\n" + DateTime.Now.ToString() + " - " + msg);
            };
        }

        public static string defaultLogPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "QuanoRel", "GxP", "Service", "log.txt"
            );
        }
    }
    
    static class Program
    {
        static void Main()
        {
            if (Environment.UserInteractive)
            {
                using (var sm = new ServiceMain())
                {
                    CmdLineArgs options;
                    try
                    {
                        options = CmdLineArgs.parse(Environment.GetCommandLineArgs());
                    }
                    catch (Exception)
                    {
                        Environment.Exit(1);
                        return;
                    }

                    var server = sm.start(options.secureFolder, options.logger);
                    if (server != null)
                    {
                        var interrupt = false;
                        // The handler cancels Ctrl+C's termination, so the loop below sees the flag
                        // and the service is disposed before the process exits.
                        Console.CancelKeyPress += (_, e) =>
                        {
                            Console.WriteLine("TERMINATE");
                            e.Cancel = true;
                            interrupt = true;
                        };

                        // Run until termination is requested on the console,
                        // implemented by the code above
                        while (server.listener.IsListening && !interrupt) Thread.Sleep(500);
                    }
                }
            }
            else ServiceBase.Run(new ServiceBase[]
            {
                new ServiceMain()
            });
        }

        public static string version()
        {
            try
            {
                var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var binFolder = Path.GetDirectoryName(assemblyPath);
                // Reads app.ver from beside the assembly and trims spaces and line breaks from
                // both ends. Any failure returns N/A.
                return System.IO.File.ReadAllText(Path.Combine(binFolder, "app.ver")).Trim(' ', '\r', '\n');
            }
            catch
            {
                return "N/A";
            }
        }
    }
}
