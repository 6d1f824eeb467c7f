// The host's services that AMP hands to a module, in their plainest form.
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Example
{
    public class ConsoleLogger : ILogger
    {
        public void ConsoleOutput(string message) => Console.WriteLine("[Console] " + message);
        public void Chat(string user, string message) => Console.WriteLine($"[Chat] {user}: {message}");
        public void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public void Debug(string message) => Console.WriteLine("[Debug] " + message);
    }

    // Reads <type name>.json from the working directory, else a new T.
    public class JsonConfigSerializer : IConfigSerializer
    {
        public T Load<T>()
        {
            var path = typeof(T).Name + ".json";
            // The file name is the bare type name, so JC2MPConfig reads JC2MPConfig.json. With no
            // file, T needs a public parameterless constructor.
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : Activator.CreateInstance<T>();
        }
    }

    public class RunningTasksManager : IRunningTasksManager { }

    public class FeatureManager : IFeatureManager
    {
        /// <summary>
        /// Each request gets a new T, so nothing is shared between callers, and T needs a public
        /// parameterless constructor.
        /// </summary>
        public T RequestFeature<T>() => Activator.CreateInstance<T>();
    }
}
