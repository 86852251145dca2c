/*
 * Exercises what the plugin stores when a player leaves. Subscribed wires the plugin's private
 * UserList_UserLeaves handler to the stub application's UserLeaves event, and Leave raises that
 * event for user "u1", who joined five minutes earlier from a given address. The tests expect
 * nothing to be stored while analytics is off, and anonymous sessions unless user-specific data is
 * on. They also expect a country code taken from the address: "XN" for a private address, "XL" for
 * loopback, and a GeoIP lookup for public addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using ModuleShared;
using Xunit;

namespace AnalyticsPlugin.Tests
{
    public class SessionTests
    {
        static TestHost Subscribed()
        {
            var host = new TestHost();
            // Binding by method name routes the event to the handler without going through Init;
            // CreateDelegate throws if no method of that name and signature exists.
            host.Application.UserLeaves += (EventHandler<UserEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<UserEventArgs>), host.Plugin, "UserList_UserLeaves");
            return host;
        }

        /// <summary>
        /// With JoinTime five minutes back, the recorded Length should come out at about five
        /// minutes; the port plays no part.
        /// </summary>
        static void Leave(TestHost host, string address) => host.Application.Leave(new SimpleUser { Id = "u1", Name = "Alice", JoinTime = DateTime.UtcNow.AddMinutes(-5), RemoteEndpoint = new IPEndPoint(IPAddress.Parse(address), 27015) });

        [Fact]
        public void LeavingPlayerIsRecordedAsTheSettingsAllow()
        {
            var host = Subscribed();
            Leave(host, "192.168.1.5");
            // Analytics starts disabled, so this first leave must store nothing.
            Assert.Empty(host.Store.Table<UserSession>());

            host.Settings.Privacy.EnableAnalytics = true;
            var before = DateTime.UtcNow;
            Leave(host, "192.168.1.5");
            var session = host.Store.Table<UserSession>().Single();
            Assert.InRange(session.Ended, before, DateTime.UtcNow);
            Assert.InRange(session.Length, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5.1));
            // Started plus Length must land within a second of Ended, so Started is derived from
            // the leave time.
            Assert.InRange(session.Started + session.Length - session.Ended, TimeSpan.Zero, TimeSpan.FromSeconds(1));
            Assert.Equal((null, null, "XN"), (session.UserId, session.Username, session.Country));

            host.Settings.Privacy.UserSpecificData = true;
            Leave(host, "127.0.0.1");
            Leave(host, "127.0.0.1");
            var sessions = host.Store.Table<UserSession>().Where(s => s.UserId == "u1").OrderBy(s => s.Ended).ToList();
            // Ordered by Ended, the first u1 session is flagged as a first session and the second
            // is not; the earlier anonymous session has no id and does not count.
            Assert.Equal(new[] { true, false }, sessions.Select(s => s.FirstSession));
            Assert.All(sessions, s => Assert.Equal(("Alice", "XL"), (s.Username, s.Country)));
        }

        [Fact]
        public async Task CountryComesFromTheGeoIPDatabase()
        {
            var host = Subscribed();
            // Init loads the GeoIP reader in the background; the loop polls the private field
            // every 50 ms, 100 times at most, which waits up to about five seconds.
            host.Plugin.Init(out _);
            var reader = typeof(PluginMain).GetField("geoip_reader", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 100 && reader.GetValue(host.Plugin) == null; i++)
                await Task.Delay(50);
            // Init also fills demo sessions, so these are removed to leave just the two sessions
            // this test creates.
            host.Plugin.DeleteDemoData();
            host.Settings.Privacy.EnableAnalytics = true;
            Leave(host, "8.8.8.8");
            Leave(host, "9.9.9.9");
            // The bundled database is expected to give "US" for the first address and "XX" for the
            // second.
            Assert.Equal(new[] { "US", "XX" }, host.Store.Table<UserSession>().OrderBy(s => s.Ended).ToList().Select(s => s.Country));
        }
    }
}
