/*
 * Shared fixture for the tests. Each host gets its own SQLite file and a stub application in the
 * Ready state. Start builds a PluginMain over them with console stubs and an instance info that
 * refuses every licence feature. Parallel runs are off because all the tests share one working
 * directory and Settings.json.
 */
using System;
using System.IO;
using System.Linq;
using ModuleShared;
using Xunit;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace AnalyticsPlugin.Tests
{
    class TestHost
    {
        static TestHost()
        {
            // Runs once per test run, so every relative path used by the tests (database files,
            // Settings.json and the GeoIP archive) resolves inside this fresh temporary directory.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "geoip-data.mmdb.gz"), "geoip-data.mmdb.gz");
        }

        public readonly SimpleApplication Application = new SimpleApplication { State = ApplicationState.Ready };
        /// <summary>
        /// A new GUID file name keeps each host's rows apart from the others.
        /// </summary>
        public readonly SQLiteDataStore Store = new SQLiteDataStore(Guid.NewGuid() + ".db");
        public PluginMain Plugin;

        public TestHost()
        {
            Plugin = Start();
        }

        /// <summary>
        /// Can be called again over the same Store and Application to simulate a restart of the
        /// plugin.
        /// </summary>
        public PluginMain Start() => new PluginMain(new ConsoleLogger(), new JsonConfigSerializer(), Application, Store, new RunningTasksManager(), new InstanceInfo());

        /// <summary>
        /// Single throws unless the plugin exposes exactly one setting store. The tests change
        /// settings through this property and expect the plugin to see the change.
        /// </summary>
        public Settings Settings => (Settings)Plugin.SettingStores.Single();
    }
}
