/*
 * Serves an XML request and response API over HttpListener. respond reads the whole request body
 * as XML, picks a handler by the root element's type attribute, opens the shared database
 * connection for that handler and force-closes it afterwards. Handlers read child elements of the
 * request, query through DBAPIRead, write through DBAPIWrite inside CFRDB.transaction, and reply
 * with an XML element or, for payload content, a raw zip stream. Log-in attempts and password
 * changes are logged whether they succeed or fail. res_transition gates project state changes: it
 * checks state, password, notes, permission, ownership and payload hashes before writing anything.
 */
using CALTADEX.CALVORIX.Auth;
using CALTADEX.CALVORIX.SQL;
using System.Threading.Tasks;
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;


namespace CALTADEX.CALVORIX.Service {
    /// <summary>
    /// Serialises an element to UTF-8 and sends it as application/xml; respond uses it for the
    /// bad-type error and res_version for its reply.
    /// </summary>
    public static class HttpXml {
        public static Task writeXML(HttpListenerResponse res, XElement xml) {
            byte[] content = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
            // The length is the UTF-8 byte count, not the character count, and it is set before
            // the output stream is written, as HttpListenerResponse requires.
            res.ContentLength64 = content.Length;
            res.ContentType = "application/xml";
            return res.OutputStream.WriteAsync(content, 0, content.Length);
        }
    }

    public class ServerAPI {
        /// <summary>
        /// Holds the connection and secure payload folder that every handler uses; respond opens
        /// the connection for each request and force-closes it when the handler ends.
        /// </summary>
        private DBAPI db { get; set; }


        /// <summary>
        /// Maps the request's type attribute to its handler. Lookup uses the default case-sensitive
        /// string comparer, so clients must send the keys exactly as written here, e.g.
        /// validateEmercencyAccess.
        /// </summary>
        readonly Dictionary<String, Func<HttpListenerContext, XElement, Task>> _responses ;

        // the events the client sends with a password, and those it asks notes for
        static readonly CALVORIXProjectEvent[] eventsRequiringPasswordVerification = {
            CALVORIXProjectEvent.QCPass, CALVORIXProjectEvent.QCFail, CALVORIXProjectEvent.Signoff, CALVORIXProjectEvent.Reject, CALVORIXProjectEvent.AdminReset };
        /// <summary>
        /// Notes are only enforced for these events, and then only when mandatory-approve-comment
        /// is set or the event is AdminReset.
        /// </summary>
        static readonly CALVORIXProjectEvent[] eventsRequiringNotes = {
            CALVORIXProjectEvent.Checkin, CALVORIXProjectEvent.QCPass, CALVORIXProjectEvent.QCFail, CALVORIXProjectEvent.Signoff, CALVORIXProjectEvent.Reject,
            CALVORIXProjectEvent.RequestSignoff, CALVORIXProjectEvent.CancelSignoffRequest, CALVORIXProjectEvent.AdminReset };

        // the program's version (app.ver), handed on by the program that hosts the server
        public static Func<string> version = () => "N/A";

        /// <summary>
        /// The handlers are bound as instance delegates, so each one reaches this instance's db.
        /// </summary>
        public ServerAPI(DBAPI db) {
            this.db = db;
            
            _responses = new Dictionary<string, Func<HttpListenerContext, XElement, Task>>() {
                { "version", res_version },
                { "users", res_users },
                { "validatePassword", res_validatePassword },
                { "validateEmercencyAccess", res_validateEmergencyAccess },
                { "setPassword", res_setPassword },
                { "projectLog", res_projectLog },
                { "payload", res_payload },
                { "payloadContent", res_payloadContent },

                { "project", res_project },
                { "projectExists", res_projectExists },

                { "createProject", res_createProject },

                { "transition", res_transition },
            };
        }


        /// <summary>
        /// A missing or unknown type gets an ERROR element and no database access. Exceptions from
        /// parsing or from a handler propagate to the caller.
        /// </summary>
        public async Task respond(HttpListenerContext ctx) {
            
            using(var reader = new StreamReader(ctx.Request.InputStream)) {
                string body = await reader.ReadToEndAsync();
                // XElement.Parse throws on an empty or malformed body before any response is
                // written.
                var xml = XElement.Parse(body);

                var type = xml.Attribute("type")?.Value;

                if (type == null || !_responses.ContainsKey(type)) {
                    await HttpXml.writeXML(ctx.Response, new XElement("ERROR", "Bad request type: " + type));
                    return;
                }

                try {
                    // Handlers assume the connection is already open and do not close it
                    // themselves. The finally block force-closes it even when a handler throws, so
                    // the next request's Open does not meet an already open connection.
                    db.connection.Open();
                    await _responses[type](ctx, xml);
                }
                finally {
                    CFRDB.SystemDataSqliteForceCloseFile(db.connection);
                }
            }
        }





        /// <summary>
        /// Reports the application version from the static version delegate together with the
        /// schema number; it reads nothing from the database.
        /// </summary>
        private Task res_version(HttpListenerContext ctx, XElement xml) {
            return HttpXml.writeXML(ctx.Response, new XElement("CALVORIXServer",
                new XAttribute("appver", version()),
                new XAttribute("schema", SCHEMA_VERSION.N)));
        }


        private async Task res_users(HttpListenerContext ctx, XElement xml) {
            // Each user row becomes a child element built by CFRXML.user.
            await HttpXml.writeXML(ctx.Response, new XElement("users", DBAPIRead.users(db.connection).Select(CFRXML.user)));
        }


        /// <summary>
        /// Validates one user's password and returns the result to the client whether it passed or
        /// failed. The log records LogIn on success, or LogInFail with the failure reason.
        /// </summary>
        private async Task res_validatePassword(HttpListenerContext ctx, XElement xml) {
            var machine = xml.Element("machine").Value;
            var winuser = xml.Element("winuser").Value;
            var cfruser = xml.Element("user").Value;
            // An unknown user throws here, before any log event is written, so only attempts for
            // existing users are logged.
            var user = DBAPIRead.user(db.connection, cfruser) ?? throw new System.ApplicationException("invalid user");
            var password = xml.Element("password").Value;

            var result = await LogOnApi.validateUser(db, user, password);

            // The log write runs in its own transaction after validation has finished.
            CFRDB.transaction(db.connection, q => {
                DBAPIWrite.recordLogEvent(q, new CALVORIXLogEvent {
                    machine = machine,
                    logaction = result.validated ? "LogIn": "LogInFail",
                    logcontent = result.validated ? "" : result.reason,
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                });
            });

            await ctx.Response.writeXML(CFRXML.passwordValidationResult(result));
        }

        /// <summary>
        /// Checks the passwords of two other users, user1 and user2, for access on behalf of user.
        /// Both checks must pass for the log action to be EmergencyLogIn. When user1 and user2 are
        /// the same name, the second check is skipped and fails with a fixed reason, so one person
        /// cannot supply both passwords. Both results are returned in request order.
        /// </summary>
        private async Task res_validateEmergencyAccess(HttpListenerContext ctx, XElement xml) {
            var machine = xml.Element("machine").Value;
            var winuser = xml.Element("winuser").Value;
            var cfruser = xml.Element("user").Value;

            var impersonator1 = xml.Element("user1").Value;
            var impersonator2 = xml.Element("user2").Value;

            var impersonator1User = DBAPIRead.user(db.connection, impersonator1);
            var impersonator2User = DBAPIRead.user(db.connection, impersonator2);

            var result  = await LogOnApi.validateUser(db, impersonator1User, xml.Element("password1").Value);
            var result2 = impersonator1 == impersonator2
                ? new CALVORIXPasswordValidationResult { validated = false, reason = "same user as user1" }
                : await LogOnApi.validateUser(db, impersonator2User, xml.Element("password2").Value);


            // For users a and b where only a passes, the log content reads "a: SUCCESS, b: "
            // followed by b's failure reason.
            CFRDB.transaction(db.connection, q => {
                DBAPIWrite.recordLogEvent(q, new CALVORIXLogEvent {
                    machine = machine,
                    logaction = (result.validated && result2.validated) ? "EmergencyLogIn": "EmergencyLogInFail",
                    logcontent = $"{impersonator1}: {(result.validated ? "SUCCESS" : result.reason)}, {impersonator2}: {(result2.validated ? "SUCCESS" : result2.reason)}",
                    timestamp = DateTime.Now,
                    winuser = winuser,
                    vcuser = cfruser
                });
            });

            await ctx.Response.writeXML(
                new XElement("results", 
                    CFRXML.passwordValidationResult(result),
                    CFRXML.passwordValidationResult(result2)));
        }



        /// <summary>
        /// Builds a log event from the request's machine and winuser elements with "n/a" defaults
        /// and the current time, then lets fn overwrite fields before returning it. res_setPassword
        /// uses it for both the success and the failure entry.
        /// </summary>
        CALVORIXLogEvent requestLog(XElement request, Action<CALVORIXLogEvent> fn) {
            var log = new CALVORIXLogEvent {
                        machine = request.Element("machine").Value,
                        winuser = request.Element("winuser").Value,
                        vcuser = "n/a",
                        logaction = "n/a",
                        logcontent = "n/a",
                        timestamp = DateTime.Now
                    };

            fn(log);

            return log;
        }

        /// <summary>
        /// All checks run inside the try, so any failure, including the refusal for Windows users,
        /// is logged as SetPasswordFail with the exception message before being rethrown.
        /// </summary>
        private async Task res_setPassword(HttpListenerContext ctx, XElement xml) {
            var username = xml.Element("user").Value;
            var oldpass = xml.Element("oldPassword").Value;
            var newpass = xml.Element("newPassword").Value;

            // One timestamp is captured at the start, so the log entry and the password change
            // carry the same time.
            var stamp = DateTime.Now;

            var user = DBAPIRead.user(db.connection, username);

            try {
                if (user.userType == CALVORIXUserType.Windows) throw new NotSupportedException("Cannot set password for windows user: " + username);

                var result = DBAPIRead.validatePasswordIgnoringExpiry(db.connection, user.name, oldpass); // <- this both validates oldpass and ensures resetting password allowed    

                if (!result.validated) throw new NotSupportedException("Failed to verify existing password: " + result.reason);

                // testPassword returns null when the new password is acceptable; otherwise it
                // returns a message that becomes the exception text.
                var testresult = DBAPIRead.testPassword(db.connection, user, newpass);
                if (testresult != null) throw new NotSupportedException(testresult);
            }
            catch(Exception ex) {
                CFRDB.transaction(db.connection, q => DBAPIWrite.recordLogEvent(q, requestLog(xml, log => {
                    log.logaction = "SetPasswordFail";
                    log.logcontent = ex.Message;
                    log.timestamp = stamp;
                    log.vcuser = username;
                })));

                // A bare throw keeps the original stack trace. The failure log has already been
                // written in its own transaction before the rethrow.
                throw;
            }

            // The current stored hash is read outside the transaction and passed to setPassword
            // together with the new plain password and the stamp.
            var oldHash = DBAPIRead.getPassword(db.connection, user.name);

            // The password change and the SetPassword log entry are written in the same
            // transaction call.
            CFRDB.transaction(db.connection, q => {
                DBAPIWrite.setPassword(q, user.name, oldHash, newpass, stamp);

                DBAPIWrite.recordLogEvent(q, requestLog(xml, log => {
                    log.logaction = "SetPassword";
                    log.logcontent = "";
                    log.timestamp = stamp;
                    log.vcuser = username;
                }));
            });

            await ctx.Response.writeXML(new XElement("setpassword", "done"));
        }

        private async Task res_projectLog(HttpListenerContext ctx, XElement xml) {
            // CFRXML turns the projectQuery child into a query, and the current time is passed to
            // DBAPIRead.projectLog along with it.
            var query = CFRXML.projectQuery(xml.Element("projectQuery"));
            var projects = DBAPIRead.projectLog(db.connection, query, DateTime.Now);

            await ctx.Response.writeXML(new XElement("projects", projects.Select(CFRXML.projectLog)));
        }

        private async Task res_payload(HttpListenerContext ctx, XElement xml) {
            // Returns only the payload's stored details. The element is named payloadID here but
            // payloadid in res_payloadContent, and XML names are case-sensitive, so clients must
            // match each one.
            var payloadID = xml.Element("payloadID").Value;

            await ctx.Response.writeXML(CFRXML.payload(DBAPIRead.payload(db.connection, payloadID)));
        }

        /// <summary>
        /// Compares the hash stored in the payload's record with a hash freshly computed from the
        /// secure folder, and throws on a mismatch. A null or empty ID is skipped because the ?.
        /// makes the length test false, so log entries without a payload pass.
        /// </summary>
        private void throwOnBadPayloadHash(string payloadID) {
            if (payloadID?.Length > 0) {
                var details  = DBAPIRead.payload(db.connection, payloadID);
                var actual = db.secureFolder.hash(payloadID);

                if (details.hash != actual) throw new ApplicationException($"Tampering Detected. Payload has been modified.\r\nPayload ID: {payloadID}.");
            }
        }

        /// <summary>
        /// The hash is checked before anything is sent, so a tampered payload yields an exception
        /// instead of content. The stream is sent as an attachment named after the ID with a .zip
        /// extension, and the length comes from the secure folder so Content-Length is known before
        /// copying.
        /// </summary>
        private async Task res_payloadContent(HttpListenerContext ctx, XElement xml) {
            var payloadID = xml.Element("payloadid").Value;
            
            throwOnBadPayloadHash(payloadID);

            var len = db.secureFolder.payloadLength(payloadID);
            using (var stream = db.secureFolder.readPayload(payloadID)) {
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.AddHeader("Content-Disposition", "attachment; filename=" + payloadID + ".zip");
                await StreamExtensions.pipeFileToOutputStream(stream, len, ctx.Response);
                ctx.Response.StatusCode = 200;
                ctx.Response.StatusDescription = "OK";
            }
        }


        
        private async Task res_project(HttpListenerContext ctx, XElement xml) {
            var projectID = xml.Element("projectID").Value;
            await ctx.Response.writeXML(CFRXML.project(DBAPIRead.project(db.connection, projectID)));
        }
        private async Task res_projectExists(HttpListenerContext ctx, XElement xml) {
            var projectName = xml.Element("projectName").Value;
            // The reply text is True or False, produced by bool.ToString.
            await ctx.Response.writeXML(new XElement("exists", DBAPIRead.projectExists(db.connection, projectName)));
        }

        // helper
        private static Exception accessDeniedException(string content = null) => new NotSupportedException(content ?? "access denied (permissions)");
        /// <summary>
        /// None returns without consulting the user. Any other requirement throws the generic
        /// access-denied NotSupportedException when the user lacks it.
        /// </summary>
        static void testPermission(CALVORIXUser u, CALVORIXPermissions req) {
            if (req == CALVORIXPermissions.None) return; // no requirements
            if (!u.hasPermission(req)) throw accessDeniedException(null);
        }

        // note: casing sensitivity tests aren't strickly required as all users (regardless of OS) use dbget get the username
        // but this is a bit of extra security in case someone tampers with their by hand DB, we'll still check the case is matching
        // at the latest point. 
        static void testOwnership(string actualOwner, string putativeOwner) {
            if (actualOwner != putativeOwner) throw new NotSupportedException("Ownership violation: this action can only be performed by " + actualOwner);
        }


        /// <summary>
        /// Requires AddProject and refuses duplicate names. The initial state comes from the
        /// require-qc setup value: a missing value counts as False, so the project starts Active,
        /// and True makes it AwaitingQC. Boolean.Parse throws on any other text.
        /// </summary>
        private async Task res_createProject(HttpListenerContext ctx, XElement xml) {
            var cfruser = xml.Element("user").Value;

            var user = DBAPIRead.user(db.connection, cfruser);

            testPermission(user, CALVORIXPermissions.AddProject);

            var payload = xml.Element("payload").Value;
            var name = xml.Element("name").Value;
            // The notes element is optional; when it is absent, the notes are an empty string.
            var notes = xml.Element("notes")?.Value ?? "";


            if (DBAPIRead.projectExists(db.connection, name)) throw new NotSupportedException($"Project named '{name}' already exists");

            // check whether QC is required
            var endstate = Boolean.Parse(DBAPIRead.setupValue(db.connection, "require-qc") ?? "False") ? CALVORIXProjectState.AwaitingQC : CALVORIXProjectState.Active;

            // The project ID is a new GUID string. The owner passed to addProject is the looked-up
            // user's stored name.
            var proj = new CALVORIXProject {
                createdTimestamp = DateTime.Now,
                id = Guid.NewGuid().ToString(),
                name = name,
                notes = notes,
                state = endstate
            };

            CFRDB.transaction(db.connection, q => DBAPIWrite.addProject(q, payload, user.name, proj));

            // The reply serialises the project object built here; it is not re-read from the
            // database.
            await ctx.Response.writeXML(CFRXML.project(proj));
        }


        /// <summary>
        /// With a password element, the acting user's own password must validate. Without one, two
        /// differently named emergency users must both validate their own passwords, and the error
        /// lists each one's reason or OK. Either failure throws NotSupportedException, which stops
        /// res_transition before anything is written.
        /// </summary>
        private async Task verifyPasswordAccess(XElement xml, CALVORIXUser user) {
            var password = xml.Element("password")?.Value;
            if (password == null) {
                var emergencyStandin1 = xml.Element("emergencyStandinUser1").Value;
                var emergencyStandin2 = xml.Element("emergencyStandinUser2").Value;
                // The names are compared before any lookup, ordinally and case-sensitively, so one
                // user cannot fill both roles.
                if (emergencyStandin1 == emergencyStandin2) throw new NotSupportedException("Emergency validation failed: the two stand-ins must be different users");

                var emergencyUser1 = DBAPIRead.user(db.connection, emergencyStandin1);
                var emergencyUser2 = DBAPIRead.user(db.connection, emergencyStandin2);

                var emergencyPass1 = xml.Element("emergencyStandinPwd1").Value;
                var emergencyPass2 = xml.Element("emergencyStandinPwd2").Value;

                var validation1 = await LogOnApi.validateUser(db, emergencyUser1, emergencyPass1);
                var validation2 = await LogOnApi.validateUser(db, emergencyUser2, emergencyPass2);

                if (!validation1.validated || !validation2.validated) {
                    throw new NotSupportedException($"Emergency validation failed:\r\n{emergencyStandin1}: {validation1.reason ?? "OK"}\r\n{emergencyStandin2}: {validation2.reason ?? "OK"}");
                }
            }
            else {
                var validation = await LogOnApi.validateUser(db, user, password);
                if (!validation.validated) throw new NotSupportedException("Validation Failed. " + validation.reason);
            }
        }



        /// <summary>
        /// Checks run in a fixed order: event against state, then password, notes, permission,
        /// ownership and payload hashes. The transition is written in one transaction only when all
        /// of them pass, and any failure throws before that write.
        /// </summary>
        private async Task res_transition(HttpListenerContext ctx, XElement xml) {
            // Enum.Parse without ignoreCase is case-sensitive and throws on an unknown event name.
            var ev = (CALVORIXProjectEvent) Enum.Parse(typeof(CALVORIXProjectEvent), xml.Element("event").Value);

            var user = DBAPIRead.user(db.connection, xml.Element("user").Value);

            // Notes are trimmed, so notes made only of whitespace count as missing in the
            // mandatory check.
            var notes = (xml.Element("notes")?.Value ?? "").Trim();          
            // A missing setup value counts as False, but AdminReset always requires notes.
            var notesAreMandatory = Boolean.Parse(DBAPIRead.setupValue(db.connection, "mandatory-approve-comment") ?? "False") || ev == CALVORIXProjectEvent.AdminReset;

            var projectID = xml.Element("projectid").Value;
            var payloadID = xml.Element("payloadid").Value;


            var project = DBAPIRead.project(db.connection, projectID);
            // The project and its full log are loaded once and reused by every check below.
            var log = DBAPIRead.projectLog(db.connection, projectID);

            if (ev == CALVORIXProjectEvent.AdminReset) { 
                // copy payloadID 
                payloadID = log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Create || x.operation == CALVORIXProjectEvent.Checkin || x.operation_raw == "Add")?.payloadID ?? "";
                // AdminReset ignores the client's payloadid. It reuses the payload of the latest
                // Create, Checkin or raw "Add" log entry, or an empty ID when there is none. It
                // skips the state table, so it is allowed from any state, but only for SysAdmin
                // users, and it always ends in Active.
                if (user.userType != CALVORIXUserType.SysAdmin) throw new NotSupportedException("only sys-admin users can perform admin reset");
            }
            else {
                // Every other event must be listed as possible for the project's current state.
                // Its transition is then the first row of projectStateTransitions that matches
                // this state and event.
                var possibleEvents = CALVORIXProjectTransition.possibleEventsForProjectState(project.state);
                if (!possibleEvents.Contains(ev)) throw new NotSupportedException("Invalid state for event");
            }

            // default, unless it's an adminreset
            var trans = (ev == CALVORIXProjectEvent.AdminReset) ?
                            new CALVORIXProjectTransition { before = project.state, after = CALVORIXProjectState.Active, @event = CALVORIXProjectEvent.AdminReset } :
                            CALVORIXProjectTransition.projectStateTransitions.First(x => x.before == project.state && x.@event == ev);


            // Password verification applies only to the events in
            // eventsRequiringPasswordVerification.
            if (eventsRequiringPasswordVerification.Contains(trans.@event))
                await verifyPasswordAccess(xml, user);
        
            // test notes if needed
            if (notesAreMandatory && eventsRequiringNotes.Contains(trans.@event) && notes.Length < 1) {
                throw new NotSupportedException("mandatory notes not provided");
            }


            // test permissions for the event at hand (common to all transitions)
            testPermission(user, CALVORIXOperation.requiredPermission(trans.@event));

            // extra permissions/auth based required for different types of event
            if (trans.@event == CALVORIXProjectEvent.Signoff) {
                // test signoff is against a valid checkin:
                var findCheck = log.FirstOrDefault(x => x.payloadID == payloadID && (x.operation == CALVORIXProjectEvent.Checkin || x.operation == CALVORIXProjectEvent.Create));
                // findCheck is the earliest Create or Checkin of the payload being signed off, and
                // findLastCheckin is the latest of either kind. Example: A is checked in at 10:00
                // and B at 11:00. Signing off A compares 10:00 with 11:00 and throws; signing off
                // B passes. Self-approval also needs SelfApprove when the matched entry's user is
                // the signer.
                var findLastCheckin = log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Checkin || x.operation == CALVORIXProjectEvent.Create);

                // validate signoff is on a checkin
                if (findCheck == null) throw new NotSupportedException("Invalid signoff: no matching checkin found");
                if (findCheck.timestamp < findLastCheckin.timestamp) throw new NotSupportedException("Cannot sign off superseded checkins");

                if (findCheck.user == user.name) testPermission(user, CALVORIXPermissions.SelfApprove); // we need different permissions for self-approval
            }

            // test for ownership:
            if (trans.@event == CALVORIXProjectEvent.CancelCheckout  || trans.@event == CALVORIXProjectEvent.Checkin) { 
                // check user is the user who checked out
                testOwnership(log.LastOrDefault(e => e.operation == CALVORIXProjectEvent.Checkout).user, user.name);                
            }

            // cancel read-only checkout
            if (trans.@event == CALVORIXProjectEvent.CancelCheckoutReadonly) { 
                // Each ownership test takes the user from the most recent log entry of the
                // matching kind, so an older entry by someone else does not count.
                testOwnership(log.LastOrDefault(e => e.operation == CALVORIXProjectEvent.CheckoutReadonly).user, user.name);
            }

            // qc
            if (trans.@event == CALVORIXProjectEvent.QCPass || trans.@event == CALVORIXProjectEvent.QCFail) {
                // QC events belong to whoever made the latest read-only checkout, the same entry
                // that the read-only cancel checks.
                testOwnership(log.LastOrDefault(e => e.operation == CALVORIXProjectEvent.CheckoutReadonly).user, user.name);
            }

            // cancel sign-off request
            if (trans.@event == CALVORIXProjectEvent.CancelSignoffRequest) {                
                // Only the user who made the latest signoff request may cancel it.
                testOwnership(log.LastOrDefault(e => e.operation == CALVORIXProjectEvent.RequestSignoff).user, user.name);                
            }

            // watch for tampering
            foreach (var loggedPayloadID in log.Select(x => x.payloadID).Distinct()) 
                throwOnBadPayloadHash(loggedPayloadID);

            // By this point every distinct payload ID in the project's log has been rehashed, so
            // tampering with any earlier payload blocks the transition. The write stores the
            // event, the target state, the chosen payload ID, the notes and the current time.
            CFRDB.transaction(db.connection, q => {
                DBAPIWrite.transition(q, projectID, payloadID, user.name, DateTime.Now, notes, trans.@event, trans.after);
            });

            // The reply is the name of the new state.
            await ctx.Response.writeXML(new XElement("result", trans.after.ToString()));
        }
    }
}
