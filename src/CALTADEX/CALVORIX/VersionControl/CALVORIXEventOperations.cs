/*
 * Takes a project through its version-control events from the client side. make builds one handler
 * per event. Each handler reads the project log, asks the server through ClientAPI to record the
 * transition, and keeps the user's unpacked local copies and their UserDefs records in step.
 * Checkouts fetch the latest checked-in or created payload and unpack it into a new folder.
 * Cancel, check-in and stamping delete that folder and drop its record. Stamping events and
 * resetProject ask for passwords and retry until the server accepts or the user cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using ICSharpCode.SharpZipLib.Zip;

using CALTADEX.CALVORIX.VersionControl.Comms;

namespace CALTADEX.CALVORIX.VersionControl
{
    static class CALVORIXEventOperations
    {
        public static string mostRecentRevisionID(IEnumerable<CALVORIXOperation> log)
        {
            // Gives the payload of the last Checkin or Create entry and ignores later checkouts or
            // stamps. For example, Create A, Checkout A, Checkin B, Checkout B gives B. An empty
            // log, or one with neither event, gives null.
            return log.LastOrDefault(x => x.operation == CALVORIXProjectEvent.Checkin || x.operation == CALVORIXProjectEvent.Create)
                ?.payloadID;
        }

        public async static Task<System.IO.DirectoryInfo> getLocalCopy(ClientAPI c, string user, string projectID, string payloadID, bool readOnly)
        {
            DateTime timestamp = DateTime.Now;
            byte[] payload = await c.payloadContent(payloadID);
            var defs = DefVC.user(user);

            // The folder name is the project ID with the current tick count appended and no
            // separator, so project p7 at tick 123 unpacks into p7123 under the working folder.
            // Each call thus normally gets a folder of its own.
            var folder = new System.IO.DirectoryInfo(System.IO.Path.Combine(defs.workingFolder.FullName, projectID + timestamp.Ticks.ToString()));
            if (folder.Exists)
            {
                throw new NotSupportedException("Directory Exists? Impossible.");
            }
            folder.Create();

            var fastZip = new FastZip();
            // Entries overwrite existing files without asking and keep their stored timestamps,
            // and the memory stream is left open.
            fastZip.ExtractZip(new System.IO.MemoryStream(payload), folder.FullName,
                FastZip.Overwrite.Always,
                null, null, null,
                true,
                false
            );
            // Read-only checkouts mark every extracted file ReadOnly, so deleteDir must reset
            // attributes before deleting.
            if (readOnly)
            {
                foreach (var file in System.IO.Directory.EnumerateFiles(folder.FullName, "*", System.IO.SearchOption.AllDirectories))
                {
                    var attributes = System.IO.File.GetAttributes(file);
                    attributes |= System.IO.FileAttributes.ReadOnly;
                    System.IO.File.SetAttributes(file, attributes);
                }
            }
            // The payload is recorded only after the download and extraction succeed.
            defs.user_addLocalPayload(payloadID, folder);
            return folder;
        }

        public static void deleteDir(string folder)
        {
            foreach (var file in System.IO.Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories))
            {
                // Each file goes back to Normal first, because a recursive Directory.Delete fails
                // on read-only files such as those of a read-only checkout.
                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
            }
            System.IO.Directory.Delete(folder, true);
        }

        public static CALVORIXOperation currentCheckout(CALVORIXProjectLog p)
        {
            return f.fp.let(p.log.Last(), e =>
                {
                    // Only the newest log entry counts, and only a Checkout or CheckoutReadonly
                    // entry is returned. A checkout followed by any other event gives null, and an
                    // empty log makes Last throw.
                    if (e.operation != CALVORIXProjectEvent.Checkout && e.operation != CALVORIXProjectEvent.CheckoutReadonly) return null;
                    return e;
                });
        }

        /// <summary>
        /// The outcome of one password prompt. A cancelled result carries only the notes, and both
        /// passwords stay null.
        /// </summary>
        struct PasswordResult
        {
            public bool cancelled { get; set; }
            public string notes { get; set; }
            public bool emergency { get; set; }
            public string password1 { get; set; }
            public string password2  { get; set; }
        }

        static PasswordResult ConfirmPassword(string error, System.Windows.Window parent, string notes, CALVORIXUser user, CALVORIXUser alt1, CALVORIXUser alt2)
        {
            // Emergency mode needs both alternate users. The dialog then asks for alt1's and
            // alt2's passwords instead of the user's; otherwise the second name is null.
            bool emergency = alt1 != null && alt2 != null;
            var primaryUser = emergency ? alt1 : user;

            var popup = new PasswordConfirm(error, true, notes, primaryUser.name, alt2?.name)
            {
                Owner = parent,
            };
            if (popup.ShowDialog()??false)
            {
                return new PasswordResult
                {
                    notes = popup.Notes,
                    cancelled = false,
                    emergency = emergency,
                    password1 = popup.Password1, 
                    password2 = popup.Password2
                };
            }
            else
            {
                return new PasswordResult
                {
                    cancelled = true,
                    notes = notes,
                };
            }
        }

        public async static Task<System.IO.DirectoryInfo> checkout_generic(ClientAPI c, CALVORIXUser u, CALVORIXProjectLog p,
            CALVORIXProjectEvent checkoutEvent,
            bool readOnly,
            string payloadID)
        {
            if (payloadID == null)
            {
                // A null payload means the log has no Create or Checkin yet.
                throw new NotSupportedException("Nothing to check out");
            }

            // The server records the checkout before anything is downloaded, so a refused
            // transition leaves no local folder.
            await c.transition(u.name, p.project.id, payloadID, "", checkoutEvent);
            return await getLocalCopy(c, u.name, p.project.id, payloadID, readOnly);
        }

        public static IDictionary<CALVORIXProjectEvent, Func<CALVORIXProjectLog, Task>> make(Window parentWindow, ClientAPI c, CALVORIXUser u, CALVORIXUser alt1, CALVORIXUser alt2)
        {
            // Every handler shares this UserDefs along with the window, client, user and
            // alternates passed in. The local functions after the return capture them as well.
            var defs = DefVC.user(u.name);
            return new Dictionary<CALVORIXProjectEvent, Func<CALVORIXProjectLog, Task>>
            {
                { CALVORIXProjectEvent.CancelCheckout, async (p) =>
                    {
                        await checkout_cancel(p, CALVORIXProjectEvent.CancelCheckout);
                    }
                },
                { CALVORIXProjectEvent.CancelCheckoutReadonly, async (p) =>
                    {
                        await checkout_cancel(p, CALVORIXProjectEvent.CancelCheckoutReadonly);
                    }
                },
                { CALVORIXProjectEvent.Checkin, async (p) =>
                    {
                        // If the working folder has gone missing, check-in sends CancelCheckout.
                        await checkout_checkinWithNotes(p, CALVORIXProjectEvent.Checkin, CALVORIXProjectEvent.CancelCheckout);
                    }
                },
                { CALVORIXProjectEvent.Checkout, (p) => 
                    {
                        // The checkout handlers return checkout_generic's task directly and target
                        // the latest checked-in or created revision.
                        return checkout_generic(c, u, p,
                            CALVORIXProjectEvent.Checkout,
                            false,
                            mostRecentRevisionID(p.log)
                        );
                    }
                    
                },
                { CALVORIXProjectEvent.CheckoutReadonly, (p) => 
                    {
                        return checkout_generic(c, u, p,
                            CALVORIXProjectEvent.CheckoutReadonly,
                            true,
                            mostRecentRevisionID(p.log)
                        );
                    }
                },
                { CALVORIXProjectEvent.QCPass, async (p) =>
                    {
                        await checkout_thirdParty(p, CALVORIXProjectEvent.QCPass);
                    }
                },
                { CALVORIXProjectEvent.Signoff, async (p) =>
                    {
                        await checkout_thirdParty(p,CALVORIXProjectEvent.Signoff);
                    }
                },
                { CALVORIXProjectEvent.QCFail, async (p) =>
                    {
                        await checkout_thirdParty(p,CALVORIXProjectEvent.QCFail);
                    }
                },
                { CALVORIXProjectEvent.Reject, async (p) =>
                    {
                        await checkout_thirdParty(p,CALVORIXProjectEvent.Reject);
                    }
                },
                { CALVORIXProjectEvent.RequestSignoff, async (p) =>
                    {
                        await checkout_notate(p, CALVORIXProjectEvent.RequestSignoff);
                    }
                },
                { CALVORIXProjectEvent.CancelSignoffRequest, async (p) =>
                    {
                        await checkout_notate(p, CALVORIXProjectEvent.CancelSignoffRequest);
                    }
                },
            };

            async Task checkout_cancel(CALVORIXProjectLog p, CALVORIXProjectEvent cancelEvent)
            {
                var activeCheckout = currentCheckout(p);
                if (activeCheckout == null)
                {
                    throw new NotSupportedException("Cannot determine active checkout");
                }
                // Cancelling needs the user's own active checkout. The folder and record are
                // removed before the server is told, so they are gone even if that transition
                // fails.
                if (activeCheckout.user != u.name)
                {
                    throw new NotSupportedException("User violation - checkout belongs to " + activeCheckout.user);
                }
                
                var dir = defs.user_localPayload(activeCheckout.payloadID);
                if (dir != null)
                {
                    deleteDir(dir.FullName);
                }
                defs.user_removeLocalPayload(activeCheckout.payloadID);
                await c.transition(u.name, p.project.id, activeCheckout.payloadID, "", cancelEvent);
            }

            async Task checkout_checkinWithNotes(CALVORIXProjectLog p, CALVORIXProjectEvent checkinEvent, CALVORIXProjectEvent cancelEvent)
            {
                var activeCheckout = currentCheckout(p);
                if (activeCheckout == null)
                {
                    throw new NotSupportedException("Nothing to check in");
                }
                if (activeCheckout.user != u.name)
                {
                    throw new NotSupportedException("User violation - checkout belongs to " + activeCheckout.user);
                }
                var dir = defs.user_localPayload(activeCheckout.payloadID);
                // A checkout whose folder has gone can't be checked in. It is cancelled on the
                // server first and then reported as an error.
                if (dir == null)
                {
                    await checkout_cancel(p, cancelEvent);
                    throw new NotSupportedException("Checkout Corrupted - cancelling checkout (working directory not present)");
                }

                // Nothing happens unless the notes dialog is confirmed. The folder is then pushed
                // as a new payload, and the check-in names that new payload ID with the typed
                // notes. Only after both succeed are the folder and the old payload's record
                // removed.
                await f.ui.showWindow<NotesWindow, Task>(new NotesWindow { Owner = parentWindow },
                    async (w, result) =>
                    {
                        if (result ?? false)
                        {
                            var newPayload = await c.pushNewPayload(u.name, dir.FullName);
                            await c.transition(u.name, p.project.id, newPayload.id, w.Notes, checkinEvent);
                            deleteDir(dir.FullName);
                            defs.user_removeLocalPayload(activeCheckout.payloadID);
                        }
                    });
            }

            async Task doTransition(CALVORIXProject p, PasswordResult password, string notes, string payloadID, CALVORIXProjectEvent transitionTo)
            {
                // Emergency stamps send the user's name, both alternates' names and passwords, and
                // the whole project. Otherwise the user's own password and the project ID are
                // sent.
                if (password.emergency)
                {
                    await c.transition(u.name, alt1.name, password.password1, alt2.name, password.password2, p, payloadID, notes, transitionTo);
                }
                else
                {
                    await c.transition(u.name, password.password1, p.id, payloadID, notes, transitionTo);
                }
            }

            async Task checkout_thirdParty(CALVORIXProjectLog p, CALVORIXProjectEvent qcEvent)
            {
                var mostRecentPayload = mostRecentRevisionID(p.log);
                var activeCheckout = currentCheckout(p);

                // Stamping needs a checked-in revision. While a checkout is active, it must be of
                // that revision.
                if (mostRecentPayload == null)
                {
                    throw new NotSupportedException("No data to sign");
                }
                if (activeCheckout != null && mostRecentPayload != activeCheckout.payloadID)
                {
                    throw new NotSupportedException("Cannot stamp historical entries");
                }

                string notes = "";
                string error = null;
                // Each round shows the last failure and the notes typed so far, and any exception
                // becomes the next round's message. Cancelling returns without touching local
                // copies.
                while (true)
                {
                    var password = ConfirmPassword(error, parentWindow, notes, u, alt1, alt2);
                    error = null;
                    notes = password.notes;

                    if (password.cancelled)
                    {
                        return;
                    }

                    try
                    {
                        await doTransition(p.project, password, password.notes, 
                            mostRecentPayload, qcEvent);
                        break;
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                    }
                }

                // The checkout's local copy goes only once the stamp is made.
                if (activeCheckout != null)
                {
                    var dir = defs.user_localPayload(activeCheckout.payloadID);
                    if (dir != null)
                    {
                        deleteDir(dir.FullName);
                    }
                    defs.user_removeLocalPayload(activeCheckout.payloadID);
                }
            }

            async Task checkout_notate(CALVORIXProjectLog p, CALVORIXProjectEvent ev)
            {
                // Requesting or cancelling a signoff needs only confirmed notes, with no password,
                // and always targets the latest revision.
                var mostRecentPayload = mostRecentRevisionID(p.log);
                if (mostRecentPayload == null)
                {
                    throw new NotSupportedException("no qualifying checkins");
                }

                await f.ui.showWindow<NotesWindow, Task>(new NotesWindow { Owner = parentWindow },
                   async (w, result) =>
                   {
                       if (result ?? false)
                       {
                           await c.transition(u.name, p.project.id, mostRecentPayload, w.Notes, ev);
                       }
                   });
            }
        }

        public static async Task resetProject(ClientAPI c, Window parentWindow, string projectID)
        {
            string error = null;
            string notes = "";
            
            var users = await c.users();
            // The first SysAdmin among the server's users is prompted, retrying as the stamping
            // loop does. The reset is sent with an empty payload ID and the typed notes.
            var user = users.FirstOrDefault(u => u.userType == CALVORIXUserType.SysAdmin);
            while(true)
            {
                var r = ConfirmPassword(error, parentWindow, notes, user, null, null);
                if (r.cancelled) return;
                notes = r.notes;

                try
                {
                    await c.transition(user.name, r.password1, projectID, "", notes, CALVORIXProjectEvent.AdminReset);
                }
                catch(Exception ex)
                {
                    error = ex.Message;
                    continue;
                }
                break;

            }
        }

    }
}
