using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CALTADEX.CALVORIX.Service {
    /// <summary>
    /// server.config of a secure folder: an XML <c>config</c> element with the attributes http, httpPort,
    /// https, httpsPort and remote, and one <c>archiveVolume</c> element per archive folder.
    /// </summary>
    public class Config {
        public bool http { get; set; }
        public int httpPort { get; set; }
        public bool https { get; set; }
        public int httpsPort { get; set; }
        public bool remote { get; set; }
        public string[] archiveVolumes { get; set; }

        // throws when the file is missing or unreadable
        public static Config read(string path) {
            var xml = XElement.Load(path);
            return new Config {
                http = bool.Parse(xml.Attribute("http").Value),
                httpPort = int.Parse(xml.Attribute("httpPort").Value),
                https = bool.Parse(xml.Attribute("https").Value),
                httpsPort = int.Parse(xml.Attribute("httpsPort").Value),
                remote = bool.Parse(xml.Attribute("remote").Value),
                archiveVolumes = xml.Elements("archiveVolume").Select(x => x.Value).ToArray()
            };
        }

        /// <summary>
        /// Writes the sample server.config shipped with the code, unless the file is already there.
        /// </summary>
        public static void writeSample(string path) {
            if (File.Exists(path)) return;
            using (var sample = typeof(Config).Assembly.GetManifestResourceStream("server.config"))
            using (var file = File.Create(path))
                sample.CopyTo(file);
        }
    }
}
