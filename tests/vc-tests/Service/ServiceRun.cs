using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.Service;
using CALTADEX.CALVORIX.SQL;
using CALTADEX.CALVORIX.VersionControl.Comms;
using Xunit;

namespace VcTests.Service
{
    // A store made by vc-cli (init-demo, then add of a.txt and b.txt as project "demo"), served by
    // ServiceMain.start on a free loopback port and reached through ClientAPI.
    public sealed class ServiceRun : IDisposable
    {
        static readonly Lazy<string> template = new Lazy<string>(makeTemplate);

        public readonly string dir = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> log = new List<string>();
        readonly ServiceMain main = new ServiceMain();
        readonly Server server;
        public readonly ClientAPI api;

        public ServiceRun()
        {
            Directory.CreateDirectory(Path.Combine(dir, "payload"));
            foreach (var f in Directory.EnumerateFiles(template.Value, "*", SearchOption.AllDirectories))
                File.Copy(f, Path.Combine(dir, Path.GetRelativePath(template.Value, f)));

            var port = freePort();
            var config = Path.Combine(dir, "server.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("httpPort=\"17080\"", $"httpPort=\"{port}\""));

            server = main.start(dir, s => { lock (log) log.Add(s); });
            api = new ClientAPI(Client.connect($"http://127.0.0.1:{port}/").Result);
        }

        public void Dispose()
        {
            server.stop();
            main.Dispose();
            Directory.Delete(dir, true);
        }

        static int freePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // runs a built program (vc-cli, vc-service) to its end: exit code and standard output
        public static (int code, string output) run(string program, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        static void cli(params string[] args)
        {
            var r = run("vc-cli", args);
            Assert.True(r.code == 0, r.output);
        }

        static string makeTemplate()
        {
            var t = Path.Combine(Path.GetTempPath(), "vc-tests-" + Guid.NewGuid().ToString("N"));
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Directory.Delete(t, true);
            cli("/database=" + t, "/init", "/command=init-demo");
            var files = Path.Combine(t, "files");
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(files, "b.txt"), "beta");
            cli("/database=" + t, "/command=add", "/file=" + Path.Combine(files, "a.txt"), "/file=" + Path.Combine(files, "b.txt"),
                "/project-name=demo", "/notes=first", "/skip-confirmation=true");
            Directory.Delete(files, true);
            return t;
        }

        // store changes an admin makes (setup values, users)
        public void admin(Action<DBCommandQueue> f)
        {
            var c = CALVORIXConnect.connect(dir, null).connection;
            CFRDB.openRunClose(c, () => CFRDB.transaction(c, f));
        }

        public CALVORIXProjectLog demo => api.projectLog(new CALVORIXProjectQuery { projectName = "demo" }).Result.Single();

        public Task<CALVORIXPayload> push(string user, string name, string text) =>
            api.pushNewPayload(user, new[] { name }, _ => System.Text.Encoding.UTF8.GetBytes(text));

        // a transition as the client sends it: with a password for the e-signature events, without for the others
        public async Task<CALVORIXProjectState> go(string user, CALVORIXProjectEvent ev, string projectID, string payloadID, string notes = "", string password = null)
        {
            if (password == null) await api.transition(user, projectID, payloadID, notes, ev);
            else await api.transition(user, password, projectID, payloadID, notes, ev);
            return (await api.project(projectID)).state;
        }

        public static async Task<string> refused(Func<Task> f) => (await Assert.ThrowsAsync<ClientAPIXMLException>(f)).Message;
    }
}
