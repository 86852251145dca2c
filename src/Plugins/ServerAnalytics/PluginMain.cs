/*
 * Runs the analytics plugin. On load it registers the session, action and metrics tables and
 * purges rows past the retention period. Init then either records real sessions or fills the store
 * with demo data, depending on the licence feature. Real sessions get their country from a GeoIP
 * database that SetupGeoIP downloads and opens in the background. Tick purges on the hour and
 * samples metrics every quarter-hour.
 */
using MaxMind.Db;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace AnalyticsPlugin
{
    public class PluginMain : AMPPlugin, IUpdateInterval
    {
        /// <summary>
        /// Gzip-compressed database in the working directory, replaced once it is older than 30
        /// days.
        /// </summary>
        const string GeoIPDataFile = "geoip-data.mmdb.gz";

        readonly Settings _settings;

        readonly ILogger log;
        readonly IDataStoreProvider datastore;
        readonly IRunningTasksManager tasks;
        readonly IAMPInstanceInfo info;
        readonly IApplicationWrapper application;
        /// <summary>
        /// Null until SetupGeoIP finishes; GetCountryFromIP falls back to "XX" until then.
        /// </summary>
        Reader geoip_reader;

        public PluginMain(ILogger log, IConfigSerializer config, IApplicationWrapper application, IDataStoreProvider datastore, IRunningTasksManager tasks, IAMPInstanceInfo info)
        {
            this.log = log;
            this.datastore = datastore;
            this.tasks = tasks;
            this.info = info;
            this.application = application;
            _settings = config.Load<Settings>(globalShared: true);

            // The record types are registered before PurgeOldRecords deletes from their tables.
            datastore.RegisterRecordType<UserSession>();
            datastore.RegisterRecordType<UserAction>();
            datastore.RegisterRecordType<MetricsHistory>();

            PurgeOldRecords();
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            if (application is IHasSimpleUserList users)
            {
                // Licensed instances drop earlier demo rows and record real sessions; unlicensed
                // ones get generated demo sessions instead.
                if (info.HasFeature(LicenceFeatures.PluginGenericAnalytics))
                {
                    DeleteDemoData();
                    users.UserLeaves += UserList_UserLeaves;
                }
                else
                {
                    (new DemoDataGenerator()).PopulateDemoData(datastore);
                }

                APIMethods = new WebMethods(datastore, _settings, info);

                Task.Run(SetupGeoIP);
            }
            else
            {
                // Without a user list there are no leave events to record, so no web API is
                // exposed.
                APIMethods = null;
            }
        }

        async Task SetupGeoIP()
        {
            // A cached file whose last write is over 30 days old is deleted so the next block
            // downloads a fresh copy.
            if (File.Exists(GeoIPDataFile))
            {
                var lastWriteTime = File.GetLastWriteTime(GeoIPDataFile);
                if (lastWriteTime < DateTime.UtcNow.AddDays(-30))
                    File.Delete(GeoIPDataFile);
            }

            if (!File.Exists(GeoIPDataFile))
            {
                log.Info((RawString)"GeoIP database not found, downloading...");

                // Requests the previous calendar month's edition; in January AddMonths(-1) gives
                // December of the prior year, written as month 12.
                var startOfPreviousMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1);
                var runningTask = tasks.CreateTask("Downloading GeoIP database", "Analyics will be available shortly");
                bool success = await Utilities.DownloadFileWithProgressAsync($"https://download.db-ip.com/free/dbip-country-lite-{startOfPreviousMonth.Year}-{startOfPreviousMonth.Month:00}.mmdb.gz", GeoIPDataFile, null, true, "CaldaNix/AMP_DLM");
                runningTask.End();
            }
            using var compressedStream = new GZipStream(File.OpenRead(GeoIPDataFile), CompressionMode.Decompress);
            geoip_reader = new Reader(compressedStream);
        }

        private string GetCountryFromIP(IPAddress address)
        {
            // Placeholder codes: "XX" for no address, no database yet or any lookup error, "XN"
            // for private-network addresses, "XL" for loopback.
            if (address == null) return "XX";
            try
            {
                if (address.IsPrivateNetwork()) return "XN";
                if (IPAddress.IsLoopback(address)) return "XL";

                if (geoip_reader == null)
                    return "XX";

                var geoData = geoip_reader.Find<Dictionary<string, Dictionary<string, object>>>(address);
                // A missing country entry throws and is caught below as "XX".
                return geoData["country"]["iso_code"].ToString();
            }
            catch
            {
                return "XX";
            }
        }

        private void PurgeOldRecords()
        {
            // With the default 730 days, sessions started and actions or metrics timestamped more
            // than 730 days before now are deleted.
            var oldest = DateTime.UtcNow.AddDays(-_settings.Privacy.DataRetentionPeriod);
            datastore.DeleteRange<UserSession>(d => d.Started < oldest);
            datastore.DeleteRange<UserAction>(d => d.Timestamp < oldest);
            datastore.DeleteRange<MetricsHistory>(d => d.Timestamp < oldest);
        }

        private void UserList_UserLeaves(object sender, UserEventArgs e)
        {
            if (!_settings.Privacy.EnableAnalytics) return;

            // Checked before the new row is added, so the current session never counts itself.
            bool isFirstSession = !datastore.Table<UserSession>().Any(s => s.UserId == e.User.Id);
            var country = GetCountryFromIP(e.User.RemoteEndpoint?.Address);

            // The user id and name are stored only when UserSpecificData is on; otherwise both
            // stay null.
            var session = new UserSession
            {
                Started = e.User.JoinTime,
                Ended = DateTime.UtcNow,
                Length = e.User.TimeLoggedIn,
                UserId = _settings.Privacy.UserSpecificData ? e.User.Id : null,
                Username = _settings.Privacy.UserSpecificData ? e.User.Name : null,
                FirstSession = isFirstSession,
                Country = country,
            };

            datastore.Add(session);
        }

        public void DeleteDemoData()
        {
            // Matches only rows carrying the META tag that DemoDataGenerator writes.
            datastore.DeleteRange<UserSession>(d => d.META == "DEMO DATA");
        }

        public void Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Seconds are dropped, so a tick at 14:30:42 stores 14:30:00.
            now = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);

            if (now.Minute == 0)
            {
                PurgeOldRecords();
            }

            // Only :00, :15, :30 and :45 go on to sample; a tick at 14:07 returns here.
            if (now.Minute % 15 != 0) return;

            var lastHistory = datastore.Table<MetricsHistory>().OrderByDescending(d => d.Timestamp).FirstOrDefault();
            // A sample is written only when none exists yet or CPU, memory or state differs from
            // the latest stored one.
            if (lastHistory == null || lastHistory.CPUUsagePercent != application.GetCPUUsage() || lastHistory.MemoryUsageMB != application.GetRAMUsage() || lastHistory.State != application.State)
            {
                var history = new MetricsHistory
                {
                    Timestamp = now,
                    CPUUsagePercent = application.GetCPUUsage(),
                    MemoryUsageMB = application.GetRAMUsage(),
                    State = application.State
                };
                datastore.Add(history);
            }
        }

        public override bool HasFrontendContent => true;
        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(_settings);
    }
}
