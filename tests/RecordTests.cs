/*
 * Checks the retention purge and the metrics recording through TestHost. The first test seeds rows
 * on both sides of a 30-day window in all three tables. It writes Settings.json so that a freshly
 * built plugin loads a retention of 30 days, and it expects construction alone to delete the older
 * rows. Lowering the period on the live settings and ticking then removes the 29-day-old session
 * too. The second test expects a tick to store a metrics row only when CPU, memory or state differ
 * from the last one.
 */
using System;
using System.IO;
using System.Linq;
using ModuleShared;
using Xunit;

namespace AnalyticsPlugin.Tests
{
    public class RecordTests
    {
        [Fact]
        public void RecordsOlderThanTheRetentionPeriodArePurged()
        {
            var host = new TestHost();
            var old = DateTime.UtcNow.AddDays(-31);
            var recent = DateTime.UtcNow.AddDays(-29);
            foreach (var time in new[] { old, recent })
            {
                host.Store.Add(new UserSession { Started = time });
                host.Store.Add(new UserAction { Timestamp = time });
                host.Store.Add(new MetricsHistory { Timestamp = time });
            }
            // The JSON serializer stub loads "Settings.json" from the working directory. The file
            // is deleted in finally so that later hosts in the same shared directory start from
            // defaults.
            File.WriteAllText("Settings.json", "{\"Privacy\":{\"DataRetentionPeriod\":30}}");
            // No Init call follows, so the asserts expect the purge to happen while the PluginMain
            // is being constructed.
            try { host.Plugin = host.Start(); } finally { File.Delete("Settings.json"); }
            Assert.Equal(recent, host.Store.Table<UserSession>().Single().Started);
            Assert.Equal(recent, host.Store.Table<UserAction>().Single().Timestamp);
            Assert.Equal(recent, host.Store.Table<MetricsHistory>().Single().Timestamp);

            // The change is made on the settings object the plugin already holds, and the next
            // Tick is expected to apply it with no restart.
            host.Settings.Privacy.DataRetentionPeriod = 20;
            host.Plugin.Tick(null, EventArgs.Empty);
            Assert.Empty(host.Store.Table<UserSession>());
        }

        [Fact]
        public void TickStoresMetricsWhenTheyChange()
        {
            var host = new TestHost();
            host.Application.CPUUsage = 40;
            host.Application.RAMUsage = 1024;
            host.Plugin.Tick(null, EventArgs.Empty);
            // The second tick sees the same 40 % CPU, 1024 MB and Ready state, so only one row is
            // expected.
            host.Plugin.Tick(null, EventArgs.Empty);
            var row = host.Store.Table<MetricsHistory>().Single();
            Assert.Equal((40, 1024, ApplicationState.Ready), (row.CPUUsagePercent, row.MemoryUsageMB, row.State));

            // A change of state alone, with the same CPU and memory, is expected to add a second
            // row.
            host.Application.State = ApplicationState.Stopping;
            host.Plugin.Tick(null, EventArgs.Empty);
            Assert.Equal(2, host.Store.Table<MetricsHistory>().Count());
        }
    }
}
