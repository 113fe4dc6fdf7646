/*
 * Checks that CFRXML's paired conversions give back what they were given. Each object is turned
 * into XML and back, and the fields read out are compared with the originals.
 */
using System;
using System.Xml.Linq;
using CALTADEX.CALVORIX;
using Xunit;
using S = CALTADEX.CALVORIX.CALVORIXProjectState;
using E = CALTADEX.CALVORIX.CALVORIXProjectEvent;

namespace CALTADEX.Tests.Backend
{
    public class ModelTests
    {
        [Fact]
        public void xmlRoundTrips()
        {
            // Each CFRXML method has one overload that writes XML and one that reads it back, so a
            // nested call is a full round trip.
            var u = CFRXML.user(CFRXML.user(new CALVORIXUser { domain = "d", name = "ann", active = false, permissions = CALVORIXPermissions.QC | CALVORIXPermissions.Approve, userType = CALVORIXUserType.Windows }));
            Assert.Equal(("d", "ann", false, CALVORIXPermissions.QC | CALVORIXPermissions.Approve, CALVORIXUserType.Windows), (u.domain, u.name, u.active, u.permissions, u.userType));

            var t = new DateTime(2021, 2, 3, 4, 5, 6);
            var p = new CALVORIXProject { id = "i", name = "n", notes = "<b>&", createdTimestamp = t, state = S.AwaitingQC };
            var op = new CALVORIXOperation { operation_raw = "Add", payloadID = "pl", projectID = "i", timestamp = t, user = "u", notes = "x" };
            // The log's XML is written out as text and parsed again, so notes holding "<b>&" must
            // be escaped and then unescaped.
            var log = CFRXML.projectLog(XElement.Parse(CFRXML.projectLog(new CALVORIXProjectLog(p, new[] { op })).ToString()));
            Assert.Equal(("i", "n", "<b>&", t, S.AwaitingQC), (log.project.id, log.project.name, log.project.notes, log.project.createdTimestamp, log.project.state));
            // A raw operation name that is not a known event, here "Add", comes back as E.Unknown
            // with the raw text kept.
            Assert.Equal(("Add", E.Unknown, "pl", t), (log.log[0].operation_raw, log.log[0].operation, log.log[0].payloadID, log.log[0].timestamp));

            var q = CFRXML.projectQuery(CFRXML.projectQuery(new CALVORIXProjectQuery { modificationPeriod = TimeSpan.FromDays(7), projectStates = new[] { S.Active, S.Complete }, operationUser = "ann" }));
            // Fields that were never set come back as defaults: modifiedAfter as
            // DateTime.MinValue, modifiedBefore as DateTime.MaxValue and projectName as an empty
            // string.
            Assert.Equal((DateTime.MinValue, DateTime.MaxValue, 7.0, "ann", ""), (q.modifiedAfter, q.modifiedBefore, q.modificationPeriod.TotalDays, q.operationUser, q.projectName));
            Assert.Equal(new[] { S.Active, S.Complete }, q.projectStates);
            // An empty query's states come back as an empty list, not null.
            Assert.Empty(CFRXML.projectQuery(CFRXML.projectQuery(new CALVORIXProjectQuery())).projectStates);

            var tr = CFRXML.transition(CFRXML.transition(new CALVORIXProjectTransition { before = S.Active, after = S.CheckedOut, @event = E.Checkout }));
            Assert.Equal((S.Active, S.CheckedOut, E.Checkout), (tr.before, tr.after, tr.@event));
            // Log content holding "]]>" must survive the round trip unchanged.
            var ev = CFRXML.logEvent(CFRXML.logEvent(new CALVORIXLogEvent { logaction = "a", logcontent = "c]]>", machine = "m", timestamp = t, vcuser = "v", winuser = "w" }));
            Assert.Equal(("a", "c]]>", "m", t, "w"), (ev.logaction, ev.logcontent, ev.machine, ev.timestamp, ev.winuser));
        }
    }
}
