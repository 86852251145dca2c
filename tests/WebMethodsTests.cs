/*
 * Checks the summary figures against five hand-built sessions and two metrics rows, after the demo
 * data has been deleted. The 40-day-old session and the 40-day-old metrics row fall outside the
 * 30-day window. That leaves four sessions, and every expected value below is traced from those
 * four.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModuleShared;
using Xunit;

namespace AnalyticsPlugin.Tests
{
    public class WebMethodsTests
    {
        [Fact]
        public void SummaryIsComputedFromTheStoredRecords()
        {
            var host = new TestHost();
            host.Plugin.Init(out WebMethodsBase api);
            var web = (WebMethods)api;
            host.Plugin.DeleteDemoData();
            var now = DateTime.UtcNow;
            UserSession Session(int daysAgo, int seconds, string user, string country, bool first) =>
                new UserSession { Started = now.AddDays(-daysAgo), Length = TimeSpan.FromSeconds(seconds), Username = user, UserId = user?.ToLower(), Country = country, FirstSession = first };
            // Alice has two sessions, one marked first; Bob has one first session; one session has
            // no user.
            host.Store.AddRange(new[] { Session(1, 600, "Alice", "US", true), Session(3, 1200, "Alice", "US", false), Session(2, 30, "Bob", "GB", true), Session(1, 300, null, "XX", false), Session(40, 3600, "Carol", "DE", true) });
            host.Store.Add(new MetricsHistory { Timestamp = now.AddDays(-1), CPUUsagePercent = 5 });
            host.Store.Add(new MetricsHistory { Timestamp = now.AddDays(-40) });

            var summary = web.GetAnalyticsSummary(30);
            // The stub instance info refuses every licence feature, so the summary is flagged as
            // demo data.
            Assert.True(summary.IsDemoData);
            // Two unique users, alice and bob, because the null id is skipped; two first sessions.
            Assert.Equal((4, 2, 2), (summary.TotalSessions, summary.UniqueUsers, summary.NewUsers));
            // (600 + 1200 + 30 + 300) / 4 = 532.5 seconds.
            Assert.Equal(TimeSpan.FromSeconds(2130 / 4.0), summary.AverageSessionLength);
            // With the default bounce time, only Bob's 30-second session counts, so the rate is 1
            // of 4 = 25.
            Assert.Equal(25, summary.BounceRate);
            Assert.Equal(new Dictionary<string, int> { ["US"] = 2, ["GB"] = 1, ["XX"] = 1 }, summary.SessionsByCountry);
            // In date order: 3 days ago 1, 2 days ago 1, 1 day ago 2 (Alice and the nameless
            // session).
            Assert.Equal(new[] { 1, 1, 2 }, summary.SessionsByDay.Values);
            // Alice 600 + 1200 = 1800 seconds, then Bob 30; the nameless session is left out.
            Assert.Equal(new[] { ("Alice", 1800.0), ("Bob", 30.0) }, summary.TopUsers.Select(u => (u.Key, u.Value.TotalSeconds)));
            Assert.Equal(5, summary.Metrics.Single().CPUUsagePercent);

            host.Settings.Privacy.UserBounceSessionTime = 400;
            // At 400 seconds, both the 30 and the 300-second sessions bounce: 2 of 4 = 50.
            Assert.Equal(50, web.GetAnalyticsSummary(30).BounceRate);

            // A zero-day window starts at now, so no session qualifies and the empty-list guards
            // return zeros.
            var empty = web.GetAnalyticsSummary(0);
            Assert.Equal((0, 0, 0.0), (empty.TotalSessions, empty.UniqueUsers, empty.BounceRate));
            Assert.Empty(empty.SessionsByCountry);
            Assert.Empty(empty.TopUsers);
        }
    }
}
