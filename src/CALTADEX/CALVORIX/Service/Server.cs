using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.Service {
    /// <summary>
    /// Serves ServerAPI over HTTP: POST /req is a request for ServerAPI, POST /pushNewPayload?user=U
    /// uploads the files of a new payload (multipart). Requests are handled one at a time, since they
    /// share the one database connection; any failure is answered with &lt;ERROR&gt;message&lt;/ERROR&gt;.
    /// </summary>
    public class Server {
        readonly DBAPI db;
        readonly ServerAPI api;

        public HttpListener listener { get; private set; }

        public Server(DBAPI db) {
            this.db = db;
            api = new ServerAPI(db);
            listener = new HttpListener();
        }

        // a null port leaves that protocol off; without remote only this machine is served (on Windows through
        // localhost alone: a literal address needs administrator rights there, and the demo server runs as the user)
        public void start(bool remote, int? httpPort, int? httpsPort) {
            var local = OperatingSystem.IsWindows() ? new[] { "localhost" } : new[] { "127.0.0.1", "localhost" };
            foreach (var host in remote ? new[] { "+" } : local) {
                if (httpPort != null) listener.Prefixes.Add($"http://{host}:{httpPort}/");
                if (httpsPort != null) listener.Prefixes.Add($"https://{host}:{httpsPort}/");
            }
            listener.Start();
        }

        // returns at once, serving in the background until stop
        public void listen(Action<string> log) {
            foreach (var prefix in listener.Prefixes) log("listening on " + prefix);

            Task.Run(async () => {
                while (listener.IsListening) {
                    HttpListenerContext ctx;
                    try {
                        ctx = await listener.GetContextAsync();
                    }
                    catch (Exception) {
                        break; // stopped
                    }
                    await handle(ctx, log);
                }
            });
        }

        public void stop() {
            listener.Stop();
        }

        async Task handle(HttpListenerContext ctx, Action<string> log) {
            try {
                try {
                    var path = ctx.Request.Url.AbsolutePath;
                    if (ctx.Request.HttpMethod == "POST" && path == "/req") await api.respond(ctx);
                    else if (ctx.Request.HttpMethod == "POST" && path == "/pushNewPayload") await pushNewPayload(ctx);
                    else throw new NotSupportedException($"Bad request: {ctx.Request.HttpMethod} {path}");
                }
                catch (Exception e) {
                    log(e.Message);
                    await ctx.Response.writeXML(new XElement("ERROR", e.Message));
                }
            }
            catch (Exception e) {
                log(e.Message); // the reply was already under way or the client has gone
            }
            finally {
                ctx.Response.Close();
            }
        }

        async Task pushNewPayload(HttpListenerContext ctx) {
            var user = ctx.Request.QueryString["user"];
            var parts = await ctx.Request.parseMultipart();

            var payload = db.pushPayload(user, DateTime.Now, parts.Select(p => new DBAPI.FileContent {
                name = p.filename,
                content = p.content,
                contentOffset = p.contentOffset,
                contentLength = p.contentLength
            }).ToArray());

            CFRDB.openRunClose(db.connection, () => CFRDB.transaction(db.connection, q => DBAPIWrite.addPayload(q, payload)));

            await ctx.Response.writeXML(CFRXML.payload(payload));
        }
    }
}
