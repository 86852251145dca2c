/*
 * Checks that Init hands back a WebMethods API and fills demo sessions, 22 per day for 90 days. A
 * restart over the same store is expected to add nothing, and after recent rows are deleted a
 * restart is expected to refill just the missing days. DeleteDemoData must remove only the tagged
 * demo rows.
 */
using System;
using System.Linq;
using ModuleShared;
using Xunit;

namespace AnalyticsPlugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartHandsBackTheApiAndFillsDemoDataOnce()
        {
            var host = new TestHost();
            host.Plugin.Init(out WebMethodsBase api);
            Assert.IsType<WebMethods>(api);
            // 90 × 22 = 1980 rows, each tagged in META.
            Assert.Equal(90 * 22, host.Store.Table<UserSession>().Count(s => s.META == "DEMO DATA"));

            // Start builds a new PluginMain over the same store, which stands in for a restart.
            host.Start().Init(out _);
            Assert.Equal(90 * 22, host.Store.Table<UserSession>().Count());

            var cut = DateTime.Today.AddDays(-3);
            host.Store.DeleteRange<UserSession>(s => s.Started >= cut);
            int left = host.Store.Table<UserSession>().Count();
            host.Start().Init(out _);
            // The rows deleted from three days back are expected to return as exactly 3 × 22 = 66
            // rows.
            Assert.Equal(left + 3 * 22, host.Store.Table<UserSession>().Count());
        }

        [Fact]
        public void DeleteDemoDataKeepsOtherSessions()
        {
            var host = new TestHost();
            host.Plugin.Init(out _);
            host.Store.Add(new UserSession { Started = DateTime.UtcNow, Country = "US" });
            host.Plugin.DeleteDemoData();
            // The added row has no demo tag, so it is the only row that survives.
            Assert.Equal("US", host.Store.Table<UserSession>().Single().Country);
        }
    }
}
