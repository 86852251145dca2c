// Stand-in for ModuleShared, the API library of the AMP panel that hosts this plug-in (not available here):
// only the types and members that the plug-in calls, written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using SQLite;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);
        public virtual bool HasFrontendContent => false;
        public virtual IEnumerable<SettingStore> SettingStores => new SettingStore[0];
    }

    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }

    public abstract class WebMethodsBase { }
    public abstract class SettingStore { }
    public abstract class SettingSectionStore { }

    public enum LicenceFeatures { PluginGenericAnalytics }
    public enum ApplicationState { Stopped, Starting, Ready, Stopping }

    public class RequiresFeaturesAttribute : Attribute
    {
        public RequiresFeaturesAttribute(LicenceFeatures features) { }
    }

    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string name, string description, string unitTypes = null) { }
    }

    public struct RawString
    {
        readonly string value;
        RawString(string value) { this.value = value; }
        public static explicit operator RawString(string value) => new RawString(value);
        public override string ToString() => value;
    }

    public interface ILogger
    {
        void Info(RawString message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(bool globalShared) where T : new();
    }

    public interface IAMPInstanceInfo
    {
        bool HasFeature(LicenceFeatures feature);
    }

    public interface IApplicationWrapper
    {
        int GetCPUUsage();
        int GetRAMUsage();
        ApplicationState State { get; }
    }

    public class SimpleUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
        public TimeSpan TimeLoggedIn => DateTime.UtcNow - JoinTime;
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(SimpleUser user) { User = user; }
        public SimpleUser User { get; }
    }

    public interface IHasSimpleUserList
    {
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public interface IDataStoreProvider
    {
        void RegisterRecordType<T>() where T : new();
        TableQuery<T> Table<T>() where T : new();
        void Add<T>(T record);
        void AddRange<T>(IEnumerable<T> records);
        void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new();
    }

    public class RunningTask
    {
        readonly string title;
        public RunningTask(string title) { this.title = title; }
        public void End() => Console.WriteLine($"[Task] {title}: ended");
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string title, string description);
    }

    public static class Utilities
    {
        public static IEnumerable<T> EnumerableFrom<T>(params T[] items) => items;

        public static bool IsPrivateNetwork(this IPAddress address)
        {
            var b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return (b[0] & 0xFE) == 0xFC;
            return b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168);
        }

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, Action<double> progress, bool overwrite, string userAgent)
        {
            if (File.Exists(path) && !overwrite) return true;
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0, done = 0;
                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(path);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) progress?.Invoke(100.0 * done / total);
                }
                return true;
            }
            catch (Exception)
            {
                File.Delete(path);
                return false;
            }
        }
    }
}
