// Stand-ins for the services that the AMP panel hands to a plug-in (not available here):
// a sqlite-net data store, a JSON config serializer, the licence check (which refuses every feature),
// an application whose host sets its metrics and raises UserLeaves, a console logger and a console task list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using Newtonsoft.Json;
using SQLite;

namespace ModuleShared
{
    public class SQLiteDataStore : IDataStoreProvider
    {
        readonly SQLiteConnection db;

        public SQLiteDataStore(string path) { db = new SQLiteConnection(path); }

        public void RegisterRecordType<T>() where T : new() => db.CreateTable<T>();
        public TableQuery<T> Table<T>() where T : new() => db.Table<T>();
        public void Add<T>(T record) => db.Insert(record);
        public void AddRange<T>(IEnumerable<T> records) => db.InsertAll(records);
        public void DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : new() => db.Table<T>().Delete(predicate);
    }

    public class JsonConfigSerializer : IConfigSerializer
    {
        public T Load<T>(bool globalShared) where T : new()
        {
            var file = typeof(T).Name + ".json";
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : new T();
        }
    }

    public class InstanceInfo : IAMPInstanceInfo
    {
        public bool HasFeature(LicenceFeatures feature) => false;
    }

    public class SimpleApplication : IApplicationWrapper, IHasSimpleUserList
    {
        public int CPUUsage { get; set; }
        public int RAMUsage { get; set; }
        public ApplicationState State { get; set; }
        public event EventHandler<UserEventArgs> UserLeaves;

        public int GetCPUUsage() => CPUUsage;
        public int GetRAMUsage() => RAMUsage;
        public void Leave(SimpleUser user) => UserLeaves?.Invoke(this, new UserEventArgs(user));
    }

    public class ConsoleLogger : ILogger
    {
        public void Info(RawString message) => Console.WriteLine($"[Info] {message}");
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string title, string description)
        {
            Console.WriteLine($"[Task] {title}: {description}");
            return new RunningTask(title);
        }
    }
}
