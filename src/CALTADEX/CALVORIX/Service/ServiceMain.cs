/*
 * Hosts the server as a Windows service and holds the start sequence that console mode calls
 * directly. start reads server.config from the secure folder, connects to the database, then
 * creates, starts and begins listening on the server. It returns null when the folder is missing
 * or the connection fails, and it logs and rethrows any exception. OnStart parses the command line
 * and aborts the process on bad input. OnStop stops whatever server start left behind.
 */
using System;
using System.ServiceProcess;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.Service
{
    public class ServiceMain : ServiceBase
    {
        Server server { get; set; }


        public ServiceMain()
        {
            CanStop = true;
            CanShutdown = true;
            CanPauseAndContinue = false;
            CanHandleSessionChangeEvent = false;
            CanHandlePowerEvent = false;
        }


        public Server start(string secureFolder, Action<string> log)
        {
            if (secureFolder == null)
            {
                log("No secure folder specified in args");
                return null;
            }
            log("SF: " + secureFolder);

            try
            {
                var config = Config.read(System.IO.Path.Combine(secureFolder, "server.config"));
                log("http: " + config.http);
                log("httpPort: " + config.httpPort);
                log("https: " + config.https);
                log("httpsPort: " + config.httpsPort);
                log("remote: " + config.remote);

                var calvorixConnecting = CALVORIXConnect.connect(secureFolder, config.archiveVolumes);
                if (calvorixConnecting.status != CALVORIXConnectStatus.OK)
                {
                    log("Database Connection failed, status: " + calvorixConnecting.status);
                    log(calvorixConnecting.error?.ToString());
                    return null;
                }

                // The method itself is assigned, not its result, so app.ver is read each time the
                // delegate is invoked rather than here.
                ServerAPI.version = Program.version;
                server = new Server(calvorixConnecting.calvorix);
                // A protocol whose flag is off gets a null port, and its configured port number is
                // ignored.
                server.start(
                    config.remote,
                    config.http ? config.httpPort : (int?)null,
                    config.https ? config.httpsPort : (int?)null);
                server.listen(log);
                return server;
            }
            catch (Exception e)
            {
                log(e.Message);
                throw;
            }
        }


        public Action<string> logger { get; set; }


        protected override void OnStart(string[] args)
        {
            CmdLineArgs options;
            try
            {
                options = CmdLineArgs.parse(Environment.GetCommandLineArgs());
            }
            catch (Exception ex)
            {
                var commandLine = String.Join("; ", Environment.GetCommandLineArgs());

                Environment.FailFast("Failed to initialise service - error parsing options: " + commandLine + "\r\n" + ex.Message);
                return;
            }

            // This is checked here as well because start would only log and return null, which
            // would leave the service running with no server.
            if (options.secureFolder == null)
            {
                Environment.FailFast("Service initialisation failed, no secure folder specified");
                return;
            }

            server = start(options.secureFolder, options.logger);
        }


        protected override void OnStop()
        {
            // server is null when start returned null or threw.
            server?.stop();
        }

    }

}
