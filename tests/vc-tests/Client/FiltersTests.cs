/*
 * Checks the built-in project-list filters after each one has been written to XML, read back, and
 * then expanded for a signed-in user.
 */
using System;
using System.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.VersionControl;
using Xunit;

namespace CALTADEX.Tests.Client
{
    public class FiltersTests
    {
        // The built-in filters as the project list sends them: through the XML a user's saved filters
        // take, then expanded for the signed-in user.
        [Fact]
        public void builtInFiltersSurviveSavingAndExpandToTheUser()
        {
            // The filters are keyed by display name, so two built-in filters with the same name
            // would make this line throw.
            var fs = Filters.filters().Select(f => Filters.filter(Filters.xml(f))).ToDictionary(f => f.displayName);

            // Before expansion the query keeps the signedInUser placeholder. expand puts in the
            // user's name, while an empty operationUser stays empty.
            var mine = fs["Checked Out (by me)"].query.expand("ann");
            Assert.Equal("ann", mine.operationUser);
            Assert.Equal(new[] { CALVORIXProjectState.CheckedOut, CALVORIXProjectState.CheckedOutReadonly, CALVORIXProjectState.QCCheckedOut,
                                 CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXProjectState.SignoffCheckedOutReadonly, CALVORIXProjectState.CompleteCheckedOut },
                         mine.projectStates);
            Assert.Equal(CALVORIXProjectQuery.signedInUser, fs["Checked Out (by me)"].query.operationUser);
            Assert.Equal(new[] { CALVORIXProjectState.Complete }, fs["Signed Off"].query.projectStates);
            Assert.Equal("", fs["Signed Off"].query.expand("ann").operationUser);
            Assert.Equal(TimeSpan.FromDays(7), fs["Last 7 days"].query.modificationPeriod);

            var all = fs["All"];
            Assert.Empty(all.query.projectStates);
            // The All filter's contextual title is "All (All Results)" for the given date.
            Assert.Equal("All (All Results)", Filters.contextualTitle(new DateTime(2026, 3, 10), all));
        }
    }
}
