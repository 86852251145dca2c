/*
 * Builds the analytics page's summary from the stored session and metrics records for a trailing
 * window of days. The constructor keeps the data store, the settings and the instance info.
 * GetAnalyticsSummary reads the settings again on each call, so a change to the settings object
 * shows up in the next summary. Sessions are queried once and every session figure is computed in
 * memory from that list, while metrics are queried on their own. AnalyticsSummary is the plain
 * result object the API hands back.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnalyticsPlugin
{
    public class WebMethods : WebMethodsBase
    {
        readonly IDataStoreProvider datastore;
        /// <summary>
        /// Only read inside GetAnalyticsSummary, so the bounce time in force is the one current at
        /// each call.
        /// </summary>
        readonly Settings _settings;
        readonly IAMPInstanceInfo info;

        public WebMethods(IDataStoreProvider datastore, Settings settings, IAMPInstanceInfo info)
        {
            this.datastore = datastore;
            _settings = settings;
            this.info = info;
        }

        public AnalyticsSummary GetAnalyticsSummary(int PeriodDays)
        {
            // The window is measured back from now in UTC; PeriodDays 30 keeps sessions started in
            // the last 30 days, and 0 puts the cut at now, which leaves practically nothing.
            var since = DateTime.UtcNow.AddDays(-PeriodDays);
            // Materialised once so the aggregates below all work on the same in-memory list
            // instead of querying the store again each time.
            var sessions = datastore.Table<UserSession>().Where(s => s.Started >= since).ToList();
            // UserBounceSessionTime is in seconds; a session strictly shorter than this counts as
            // a bounce.
            var bouncePeriod = TimeSpan.FromSeconds(_settings.Privacy.UserBounceSessionTime);

            // IsDemoData is true when the licence lacks the analytics feature. Sessions with a
            // null UserId count towards no unique user, and sessions with a null Username towards
            // no top user. The average and the bounce rate are guarded because Average throws on
            // an empty sequence and the rate would divide by zero. For example, one bounce in four
            // sessions gives 100.0 * 1 / 4 = 25. TopUsers sums session lengths per name and keeps
            // the ten largest totals.
            return new AnalyticsSummary
            {
                IsDemoData = !info.HasFeature(LicenceFeatures.PluginGenericAnalytics),
                TotalSessions = sessions.Count,
                UniqueUsers = sessions.Where(s => s.UserId != null).Select(s => s.UserId).Distinct().Count(),
                NewUsers = sessions.Count(s => s.FirstSession),
                AverageSessionLength = sessions.Count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks((long)sessions.Average(s => s.Length.Ticks)),
                BounceRate = sessions.Count == 0 ? 0 : 100.0 * sessions.Count(s => s.Length < bouncePeriod) / sessions.Count,
                SessionsByCountry = sessions.GroupBy(s => s.Country).ToDictionary(g => g.Key, g => g.Count()),
                SessionsByDay = sessions.GroupBy(s => s.Started.Date).OrderBy(g => g.Key).ToDictionary(g => g.Key, g => g.Count()),
                TopUsers = sessions.Where(s => s.Username != null).GroupBy(s => s.Username)
                    .Select(g => new KeyValuePair<string, TimeSpan>(g.Key, new TimeSpan(g.Sum(s => s.Length.Ticks))))
                    .OrderByDescending(u => u.Value).Take(10).ToList(),
                Metrics = datastore.Table<MetricsHistory>().Where(m => m.Timestamp >= since).OrderBy(m => m.Timestamp).ToList(),
            };
        }
    }

    public class AnalyticsSummary
    {
        public bool IsDemoData { get; set; }
        public int TotalSessions { get; set; }
        public int UniqueUsers { get; set; }
        public int NewUsers { get; set; }
        public TimeSpan AverageSessionLength { get; set; }
        /// <summary>
        /// A percentage from 0 to 100, not a fraction.
        /// </summary>
        public double BounceRate { get; set; }
        public Dictionary<string, int> SessionsByCountry { get; set; }
        /// <summary>
        /// Keyed by the date part of Started, which is midnight of that day.
        /// </summary>
        public Dictionary<DateTime, int> SessionsByDay { get; set; }
        /// <summary>
        /// At most ten entries, the largest total time first.
        /// </summary>
        public List<KeyValuePair<string, TimeSpan>> TopUsers { get; set; }
        public List<MetricsHistory> Metrics { get; set; }
    }
}
