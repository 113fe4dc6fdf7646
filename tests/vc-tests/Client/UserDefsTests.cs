using System;
using System.IO;
using System.Linq;
using CALTADEX.CALVORIX.VersionControl;
using Xunit;

namespace CALTADEX.Tests.Client
{
    // UserDefs writes under the application-data folder, on Linux $XDG_CONFIG_HOME: set to a temporary
    // folder for the whole process while the test runs, so no other test runs beside it.
    [CollectionDefinition(nameof(UserDefsTests), DisableParallelization = true)]
    [Collection(nameof(UserDefsTests))]
    public class UserDefsTests
    {
        // Checkout records where a payload was unpacked; a report's temporary copy of the same payload
        // doesn't hide it; cancel forgets it. Saved filters and the active filter come back.
        [Fact]
        public void localPayloadsFiltersAndActiveFilterAreKeptPerUser()
        {
            var user = "test-" + Guid.NewGuid().ToString("N");
            var tmp = Directory.CreateTempSubdirectory("vc-userdefs-");
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp.FullName);
            try
            {
                var defs = DefVC.user(user);
                Assert.StartsWith(tmp.FullName, defs.def.file);
                Assert.Null(defs.user_localPayload("p1"));
                Assert.Null(defs.user_filters());

                var checkout = tmp.CreateSubdirectory("checkout");
                var report = tmp.CreateSubdirectory("report");
                defs.user_addLocalPayload("p1", checkout);
                defs.user_addLocalPayload("p1", report);
                report.Delete();
                Assert.Equal(checkout.FullName, DefVC.user(user).user_localPayload("p1").FullName);
                checkout.Delete();
                Assert.Null(defs.user_localPayload("p1"));
                defs.user_addLocalPayload("p2", tmp);
                defs.user_removeLocalPayload("p2");
                Assert.Null(defs.user_localPayload("p2"));

                defs.user_setFilters(Filters.filters().Take(2));
                defs.setActiveFilter("Last 30 days");
                var again = DefVC.user(user);
                Assert.Equal(new[] { "Last 7 days", "Last 30 days" }, again.user_filters().Select(f => f.displayName));
                Assert.Equal(TimeSpan.FromDays(30), again.user_filters().ElementAt(1).query.modificationPeriod);
                Assert.Equal("Last 30 days", again.activeFilter());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                tmp.Delete(true);
            }
        }
    }
}
