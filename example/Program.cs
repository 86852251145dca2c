// Does the AMP panel's part for the plug-in: creates it with the stand-in services, starts it, ticks once
// and prints what its API answers for the analytics page.
using System;
using AnalyticsPlugin;
using ModuleShared;
using Newtonsoft.Json;

var application = new SimpleApplication { CPUUsage = 12, RAMUsage = 2048, State = ApplicationState.Ready };
var plugin = new PluginMain(new ConsoleLogger(), new JsonConfigSerializer(), application, new SQLiteDataStore("analytics.db"), new RunningTasksManager(), new InstanceInfo());
// Init hands back a WebMethods and fills demo sessions on first start, so the cast below holds.
plugin.Init(out WebMethodsBase api);
plugin.Tick(null, EventArgs.Empty);
Console.WriteLine(JsonConvert.SerializeObject(((WebMethods)api).GetAnalyticsSummary(30), Formatting.Indented));
