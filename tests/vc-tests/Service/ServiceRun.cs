/*
 * Builds a throwaway version-control store with the vc-cli program, starts the service on it over
 * HTTP on loopback, and connects a ClientAPI to it, so tests can reach the service only through
 * the client. The constructor's steps depend on each other: the store must exist before its
 * server.config can be rewritten with a free port, and the config must be rewritten before the
 * service starts. Dispose stops the service, disposes it and deletes the whole temporary folder.
 * Helpers write setup values straight into the store, drive state transitions and capture the
 * service's refusal messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.Service;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.VersionControl.Comms;
using CALTADEX.Tests.Backend;
using Xunit;

namespace CALTADEX.Tests.Service
{
    // A store made by vc-cli (init-demo, then add of a.txt and b.txt as project "demo"), served by
    // ServiceMain.start on a free loopback port and reached through ClientAPI.
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// A new Guid per instance gives each run its own folder, so runs cannot share a store.
        /// Dispose deletes this folder and everything under it.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string dir;
        /// <summary>
        /// The service's log callback appends here while holding a lock on the list itself.
        /// </summary>
        public readonly List<string> log = new List<string>();
        readonly ServiceMain main = new ServiceMain();
        readonly Server server;
        public readonly ClientAPI api;

        public ServiceRun()
        {
            dir = Path.Combine(root, "Store");
            var files = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
            File.WriteAllText(Path.Combine(files, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(files, "b.txt"), "beta");
            // The store is created first. The add step then records one project named 'demo'
            // holding a.txt and b.txt with notes 'first', which the demo property and the tests
            // read back.
            cli("/database=" + dir, "/init", "/command=init-demo");
            cli("/database=" + dir, "/command=add", "/file=" + Path.Combine(files, "a.txt"), "/file=" + Path.Combine(files, "b.txt"),
                "/project-name=demo", "/notes=first", "/skip-confirmation=true");

            var port = freePort();
            var config = Path.Combine(dir, "server.config");
            // Replace changes the config only if it holds exactly httpPort="17080". The service
            // then listens on the free port found above.
            File.WriteAllText(config, File.ReadAllText(config).Replace("httpPort=\"17080\"", $"httpPort=\"{port}\""));

            // The service is started only after the config is rewritten, so it reads the new port.
            server = main.start(dir, s => { lock (log) log.Add(s); });
            // .Result blocks the constructor until the client has connected to that port.
            api = new ClientAPI(CALTADEX.CALVORIX.VersionControl.Comms.Client.connect($"http://127.0.0.1:{port}/").Result);
        }

        public void Dispose()
        {
            // The folder is removed only after the service has been stopped and disposed.
            server.stop();
            main.Dispose();
            Directory.Delete(root, true);
        }

        static int freePort()
        {
            // Port 0 lets the operating system pick an unused loopback port. It is read back after
            // Start and released by Stop.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void cli(params string[] args)
        {
            // A non-zero exit code fails the test, with the program's output as the message.
            var r = CliTests.run("vc-cli", null, args);
            Assert.True(r.code == 0, r.output);
        }

        // store changes an admin makes (setup values, users)
        public void admin(Action<DBCommandQueue> f)
        {
            // Opens a connection to the store on disk, not through the service. openRunClose runs
            // the transaction and then closes the connection.
            var c = CALVORIXConnect.connect(dir, null).connection;
            CFRDB.openRunClose(c, () => CFRDB.transaction(c, f));
        }

        /// <summary>
        /// Asks the service again on every access. Single throws unless exactly one project is
        /// named 'demo'.
        /// </summary>
        public CALVORIXProjectLog demo => api.projectLog(new CALVORIXProjectQuery { projectName = "demo" }).Result.Single();

        /// <summary>
        /// Pushes a payload with one file whose content is the UTF-8 bytes of text.
        /// </summary>
        public Task<CALVORIXPayload> push(string user, string name, string text) =>
            api.pushNewPayload(user, new[] { name }, _ => System.Text.Encoding.UTF8.GetBytes(text));

        // a transition as the client sends it: with a password for the e-signature events, without for the others
        public async Task<CALVORIXProjectState> go(string user, CALVORIXProjectEvent ev, string projectID, string payloadID, string notes = "", string password = null)
        {
            // The password decides which transition overload is called: a null password means the
            // call without one.
            if (password == null) await api.transition(user, projectID, payloadID, notes, ev);
            else await api.transition(user, password, projectID, payloadID, notes, ev);
            return (await api.project(projectID)).state;
        }

        /// <summary>
        /// Fails unless f throws exactly ClientAPIXMLException, and returns the message the service
        /// sent back.
        /// </summary>
        public static async Task<string> refused(Func<Task> f) => (await Assert.ThrowsAsync<ClientAPIXMLException>(f)).Message;
    }
}
