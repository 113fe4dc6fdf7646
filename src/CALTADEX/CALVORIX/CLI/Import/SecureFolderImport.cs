/*
 * Imports a folder of image files and their XML action histories into the database, choosing the
 * importer from the marker files present. automatic rejects a folder holding 21cfr.db, runs
 * onePointThree when the encrypted .21cfr/21cfr.cfg exists and onePointTwo otherwise, each wrapped
 * in CFRDB.openRunClose. onePointThree first decrypts the config and queues the users whose names
 * are not yet in the database; both paths then call importFolder inside the same CFRDB.transaction
 * queue. importFolder builds each image's project, payloads and operations in a private queue and
 * copies them into the shared queue only once that image is fully built; an image that throws is
 * reported and skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

using CALTADEX.CALVORIX.CLI.Import.v13;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.CLI.Import
{
    public static class SecureFolderImport
    {
        /// <summary>
        /// Matches the revision suffix that makePayload strips from data file names, e.g.
        /// "gel1_Version2.1dxml" becomes "gel1.1dxml".
        /// </summary>
        private static readonly Regex revisionNameExp = new Regex("_Version\\d+");

        //
        // detect folder version or quit
        //
        private static String v13DbFile(String secureFolder) => Path.Combine(secureFolder, ".21cfr", "21cfr.cfg");

        public static void automatic(DirectoryInfo secureFolder, DBAPI db)
        {
            var v13File = v13DbFile(secureFolder.FullName);
            // This check comes first, so a folder holding both 21cfr.db and the v1.3 config is
            // rejected rather than imported.
            if (File.Exists(Path.Combine(secureFolder.FullName, "21cfr.db")))
            {
                throw new NotSupportedException("Cannot import data from v2.0 secure folder.");
            }
            else if (File.Exists(v13File))
            {
                CFRDB.openRunClose(db.connection, () => onePointThree(secureFolder, db));
            }
            else
            {
                CFRDB.openRunClose(db.connection, () => onePointTwo(secureFolder, db));
            }
        }

        public static void onePointThree(DirectoryInfo secureFolder, DBAPI db)
        {
            var v13File = v13DbFile(secureFolder.FullName);
            var crypto = new v13.CALVORIXCrypto();
            // If decryption fails, Decrypt returns an empty string and XElement.Parse throws, so
            // the import stops before any user or image is queued.
            var xdata = crypto.Decrypt(File.ReadAllText(v13File));
            var xroot = XElement.Parse(xdata);
            // Read once, before the transaction; new users are matched against it by name only,
            // not by domain.
            var existingUsers = DBAPIRead.users(db.connection);
            CFRDB.transaction(db.connection, q =>
            {
                // Each user element needs password/hash and password/salt as base64, plus domain,
                // name, permissions and type; a missing element throws inside the transaction
                // callback. The old permission names AddImage and ViewReadOnly are renamed to
                // AddProject and CheckoutReadOnly before Enum.Parse.
                var users = xroot.Elements("user").Select(e => new
                {
                    password = new CALVORIXHashedPassword
                    {
                        passwordHash = Convert.FromBase64String(e.Element("password").Element("hash").Value),
                        salt = Convert.FromBase64String(e.Element("password").Element("salt").Value)
                    },
                    user = new CALVORIXUser
                    {
                        active = true,
                        domain = e.Element("domain").Value,
                        name = e.Element("name").Value,
                        permissions = (CALVORIXPermissions)Enum.Parse(typeof(CALVORIXPermissions), e.Element("permissions").Value.Replace("AddImage", "AddProject").Replace("ViewReadOnly", "CheckoutReadOnly")),
                        userType = (e.Element("type").Value == "Internal") ? CALVORIXUserType.Windows : CALVORIXUserType.Internal
                    }
                }).Where(u => !existingUsers.Any(eu => eu.name == u.user.name)).ToArray();

                Console.WriteLine("Adding {0} users", users.Length);
                foreach (var u in users)
                {
                    DBAPIWrite.addUser(q, u.user, u.password);
                }

                //actually import the image data
                importFolder(secureFolder, db, q);
            });
        }

        /// <summary>
        /// Folders without the v1.3 config carry no user list, so only the images are imported.
        /// </summary>
        public static void onePointTwo(DirectoryInfo secureFolder, DBAPI db)
        {
            CFRDB.transaction(db.connection, q =>
            {
                importFolder(secureFolder, db, q);
            });
        }

        private static void importFolder(DirectoryInfo secureFolder, DBAPI db, DBCommandQueue q)
        {
            // The case-insensitive set lets "A.TIF" pair with "a.xml", since x2xml yields "A.xml".
            var xmlFiles = new HashSet<String>(Directory.EnumerateFiles(secureFolder.FullName, "*.xml"), StringComparer.OrdinalIgnoreCase);
            // Only .tif and .gel files with a same-named .xml beside them are imported; any others
            // are skipped without a message.
            var imageFiles = Directory.EnumerateFiles(secureFolder.FullName, "*.tif").Concat(Directory.EnumerateFiles(secureFolder.FullName, "*.gel")).
                             Where(x => xmlFiles.Contains(x2xml(x))).ToArray();
            foreach (var f in imageFiles)
            {
                Console.Write(f + "...");
                try
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    // The project name is the file name without its extension, so a rerun skips
                    // images already imported.
                    if (DBAPIRead.projectExists(db.connection, name)) continue;
                    // An XML file with no action elements makes ops.First() throw, which the catch
                    // below reports before moving on to the next image.
                    var ops = XElement.Load(x2xml(f)).Element("actions").Elements("action").Select(actionToOperation).ToArray();
                    var projectCreateTimestamp = ops.First().timestamp;
                    // The first action's time and user become the project's creation data;
                    // makePayload writes the file content through db directly, not through the
                    // queue.
                    var imagePayload = makePayload(db, f, null, projectCreateTimestamp, ops.First().user);
                    var project = new CALVORIXProject
                    {
                        createdTimestamp = projectCreateTimestamp,
                        id = Guid.NewGuid().ToString(),
                        name = name,
                        notes = "IMPORTED FROM " + secureFolder.FullName,
                        state = CALVORIXProjectState.Unassigned
                    };
                    var fullOps = ops.Select(op => new CALVORIXOperation
                    {
                        notes = op.notes,
                        operation = op.operation,
                        projectID = project.id,
                        timestamp = op.timestamp,
                        user = op.user
                    }).ToArray();
                    // Replaces the Unassigned placeholder with the state derived from the history.
                    project.state = inferState(fullOps);
                    // this file's rows join the import only once all of them are made
                    var projectQueue = new DBCommandQueue(db.connection);
                    DBAPIWrite.addProject(projectQueue, imagePayload.id, ops.First().user, project);
                    DBAPIWrite.addPayload(projectQueue, imagePayload);
                    var currPayload = imagePayload;
                    var rev = 1; //revision 0 for the image payload, which was added w/ addProject
                    // Each Checkin starts a new payload holding the image plus the next revision's
                    // data file, and every operation points at the latest payload. For example,
                    // with Create, Checkout, Checkin, Checkin, both Create and Checkout use the
                    // image payload, the first Checkin uses gel1_Version1.1dxml and the second
                    // uses gel1_Version2.1dxml.
                    foreach (var op in fullOps)
                    {
                        if (op.operation == CALVORIXProjectEvent.Checkin)
                        {
                            var dxmlFile = xml2xmlrev(f, rev++);
                            currPayload = makePayload(db, f, dxmlFile, op.timestamp, op.user);
                            DBAPIWrite.addPayload(projectQueue, currPayload);
                        }
                        op.payloadID = currPayload.id;
                        DBAPIWrite.addOperation(projectQueue, op);
                    }
                    // Copying happens only after every row for this image is built, so an
                    // exception earlier leaves q without any of this image's commands.
                    foreach (var cmd in projectQueue.commands)
                        q.enqueue(cmd.CommandText, cmd.Parameters.Cast<IDataParameter>().ToArray());
                    Console.WriteLine("DONE");
                }
                catch (Exception e)
                {
                    // The failure is reported and the loop continues with the next image.
                    Console.WriteLine("ERROR: " + e.Message);
                }
            }
        }

        /// <summary>
        /// For example, "C:\s\gel1.tif" becomes "C:\s\gel1.xml".
        /// </summary>
        internal static String x2xml(String x) => Path.Combine(Path.GetDirectoryName(x), Path.GetFileNameWithoutExtension(x) + ".xml");

        /// <summary>
        /// For example, ("C:\s\gel1.tif", 2) becomes "C:\s\gel1_Version2.1dxml".
        /// </summary>
        internal static String xml2xmlrev(String x, int revision) => Path.Combine(Path.GetDirectoryName(x), string.Format("{0}_Version{1}.1dxml", Path.GetFileNameWithoutExtension(x), revision));

        /// <summary>
        /// Cancels each undo together with the latest matching action before it, then maps the last
        /// remaining event to a state. For example, Create, Checkout, Checkin, Signoff, Reject
        /// drops Reject and Signoff, leaves Checkin last, and gives Active. An undo with no earlier
        /// action throws, and importFolder then skips the image.
        /// </summary>
        private static CALVORIXProjectState inferState(CALVORIXOperation[] fullOps)
        {
            var trimmed = fullOps.Select(x => x.operation).ToList();
            bool removePair(CALVORIXProjectEvent undo, CALVORIXProjectEvent action)
            {
                var undoIndex = trimmed.LastIndexOf(undo);
                if (undoIndex < 0) return false;
                var actionIndex = trimmed.LastIndexOf(action, undoIndex);
                if (actionIndex < 0 || actionIndex > undoIndex) throw new NotSupportedException("Broken history: found an undo that did not relate to an action");
                trimmed.RemoveAt(undoIndex);
                trimmed.RemoveAt(actionIndex);
                return true;
            }

            //remove undos and the things they relate to in both directions
            while (removePair(CALVORIXProjectEvent.Reject, CALVORIXProjectEvent.Signoff) ||
                removePair(CALVORIXProjectEvent.CancelCheckout, CALVORIXProjectEvent.Checkout) ||
                removePair(CALVORIXProjectEvent.CancelCheckoutReadonly, CALVORIXProjectEvent.CheckoutReadonly))
            { }
            // An empty list makes Last throw; an Unknown or undo event left last falls through to
            // Unassigned.
            switch (trimmed.Last())
            {
                case CALVORIXProjectEvent.Signoff: return CALVORIXProjectState.Complete;
                case CALVORIXProjectEvent.Checkin: return CALVORIXProjectState.Active;
                case CALVORIXProjectEvent.Checkout: return CALVORIXProjectState.CheckedOut;
                case CALVORIXProjectEvent.Create: return CALVORIXProjectState.Active;
            }
            return CALVORIXProjectState.Unassigned;
        }

        /// <summary>
        /// Each action needs comment, actiontype, date and user elements; the date is read with
        /// DateTime.Parse.
        /// </summary>
        private static CALVORIXOperation actionToOperation(XElement a)
        {
            return new CALVORIXOperation
            {
                notes = a.Element("comment").Value,
                operation = actionTypeToOperationID(a.Element("actiontype").Value),
                timestamp = DateTime.Parse(a.Element("date").Value),
                user = a.Element("user").Value
            };
        }

        private static CALVORIXProjectEvent actionTypeToOperationID(String value)
        {
            // Matching ignores case; an unrecognised action type becomes Unknown rather than
            // throwing.
            switch (value.ToLower())
            {
                case "addimage": return CALVORIXProjectEvent.Create;
                case "checkout": return CALVORIXProjectEvent.Checkout;
                case "checkin": return CALVORIXProjectEvent.Checkin;
                case "approve": return CALVORIXProjectEvent.Signoff;
                case "undoapprove": return CALVORIXProjectEvent.Reject;
                case "undocheckout": return CALVORIXProjectEvent.CancelCheckout;
                default: return CALVORIXProjectEvent.Unknown;
            }
        }

        /// <summary>
        /// Reads the whole file into memory; name is the name stored in the payload, which can
        /// differ from the name on disk.
        /// </summary>
        private static DBAPI.FileContent fileContent(String f, String name)
        {
            var cont = File.ReadAllBytes(f);
            return new DBAPI.FileContent
            {
                content = cont,
                contentLength = cont.Length,
                contentOffset = 0,
                name = name
            };
        }

        /// <summary>
        /// The image is always stored under its own file name; the returned payload carries a new
        /// GUID id and the hash returned by writeFilesToPayload.
        /// </summary>
        private static CALVORIXPayload makePayload(DBAPI db, String imageFile, String dataFile, DateTime timestamp, String user)
        {
            var payloadid = Guid.NewGuid().ToString();
            var files = new List<DBAPI.FileContent>();
            files.Add(fileContent(imageFile, Path.GetFileName(imageFile)));
            if (dataFile != null)
            {
                //annoyingly, the xml names are TAG_VersionX.1dxml for X > 0
                var unversionedName = revisionNameExp.Replace(Path.GetFileName(dataFile), "");
                files.Add(fileContent(dataFile, unversionedName));
            }
            var hash = db.writeFilesToPayload(payloadid, files);
            return new CALVORIXPayload
            {
                hash = hash,
                id = payloadid,
                timestamp = timestamp,
                user = user
            };
        }
    }
}
