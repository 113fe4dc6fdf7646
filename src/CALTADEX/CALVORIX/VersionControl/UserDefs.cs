using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CALTADEX.CALVORIX.VersionControl
{
    /// <summary>
    /// One version-control user's settings on this machine, kept in their own Def file: the working folder,
    /// where each checked-out payload was unpacked, the saved filters and the active filter's name.
    /// </summary>
    public class UserDefs
    {
        public UserDefs(string user)
        {
            def = new Def(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       "QuanoRel", "GxP", "Client", "users", user + ".cfg"));
            this.user = user;
        }

        readonly string user;

        public Def def { get; private set; }

        /// <summary>
        /// The folder checkouts are unpacked into; created when missing.
        /// </summary>
        public DirectoryInfo workingFolder
        {
            get
            {
                var path = def.get("workingFolder")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VC Working Folder", user);
                return Directory.CreateDirectory(path);
            }
        }

        public void setWorkingFolder(string path)
        {
            def.set("workingFolder", path);
        }

        /// <summary>
        /// The first folder the payload was unpacked into that is still there (a checkout's copy stays
        /// found while a report's temporary copy of the same payload comes and goes); null when none is.
        /// </summary>
        public DirectoryInfo user_localPayload(string payloadID)
        {
            var path = localPayloads().Where(x => x.Attribute("id")?.Value == payloadID).Select(x => x.Value).FirstOrDefault(Directory.Exists);
            return path != null ? new DirectoryInfo(path) : null;
        }

        public void user_addLocalPayload(string payloadID, DirectoryInfo folder)
        {
            // Entries whose folder is gone are dropped on the way.
            def.set("localPayloads", localPayloads().Where(x => Directory.Exists(x.Value))
                .Append(new XElement("payload", new XAttribute("id", payloadID), folder.FullName)).ToArray());
        }

        public void user_removeLocalPayload(string payloadID)
        {
            def.set("localPayloads", localPayloads().Where(x => x.Attribute("id")?.Value != payloadID).ToArray());
        }

        IEnumerable<XElement> localPayloads()
        {
            return def.getElement("localPayloads")?.Elements("payload") ?? Enumerable.Empty<XElement>();
        }

        /// <summary>
        /// Null when this user never saved filters, so the built-in ones are offered.
        /// </summary>
        public IEnumerable<Filter> user_filters()
        {
            return def.getElement("filters")?.Elements("filter").Select(Filters.filter).ToArray();
        }

        public void user_setFilters(IEnumerable<Filter> filters)
        {
            def.set("filters", filters.Select(Filters.xml).ToArray());
        }

        public string activeFilter()
        {
            return def.get("activeFilter");
        }

        public void setActiveFilter(string displayName)
        {
            def.set("activeFilter", displayName);
        }
    }
}
