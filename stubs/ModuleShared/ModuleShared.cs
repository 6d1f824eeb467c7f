// Stand-in for AMP's module SDK (ModuleShared), which no registry serves: only the types and members
// that JC2MPModule uses, written from its callers. The attributes are metadata for AMP's web panel.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public enum SupportedOS { Windows, Linux }
    public enum ApplicationState { Stopped, Starting, Running, Ready, Stopping, Restarting, Updating, Sleeping, Crashed }

    public interface ILogger
    {
        void ConsoleOutput(string message);
        void Chat(string user, string message);
        void Warning(string message);
        void Debug(string message);
    }
    public interface IRunningTasksManager { }
    public interface IConfigSerializer { T Load<T>(); }
    public interface IFeatureManager { T RequestFeature<T>(); }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        string ApplicationName { get; }
        string ModuleName { get; }
        string BaseDirectory { get; set; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        ActionResult Sleep();
        RunningTask Update();
    }
    public interface IHasReadableConsole
    {
        ConcurrentQueue<ConsoleEntry> ConsoleEntries { get; }
        event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;
    }
    public interface IHasWriteableConsole { void WriteLine(string message); }
    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public abstract class AppServerBase(object host) : IHasReadableConsole
    {
        public ApplicationState State { get; set; }
        public AMPProcess ApplicationProcess { get; set; }
        public ConcurrentQueue<ConsoleEntry> ConsoleEntries { get; } = new();
        public event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            ConsoleEntries.Enqueue(entry);
            ConsoleEntryAdded.InvokeSafe(this, new EventArgs<ConsoleEntry>(entry));
        }

        public void InjectOuput(string source, string text)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = text, Source = source, Type = "Console", Timestamp = DateTime.UtcNow });
        }

        // Runs every [MessageHandler] method whose pattern matches the line; true when any of them handled it.
        public bool ProcessOutput(string line)
        {
            var handled = false;
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var pattern = method.GetCustomAttribute<MessageHandlerAttribute>()?.Pattern;
                var match = pattern == null ? Match.Empty : Regex.Match(line, pattern);
                if (match.Success)
                {
                    handled |= (bool)method.Invoke(this, [match]);
                }
            }
            return handled;
        }
    }

    public abstract class AppModule
    {
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
        public abstract IEnumerable<SettingStore> SettingStores { get; }
    }

    public class AMPProcess : Process
    {
        public bool Win32RequiresConsoleAssistant { get; set; }
        public bool LinuxRequiresBufferFix { get; set; }
    }

    public class ActionResult { public static readonly ActionResult Success = new(); }
    public class RunningTask { }
    public class WebMethodsBase { }
    public class SettingStore { }
    public class SettingSectionStore { }
    public class SelectionSources { }

    public class ConsoleEntry
    {
        public string Contents, Source, SourceId, Type;
        public DateTime Timestamp;
    }
    public class SimpleUser
    {
        public string Id, Name, SessionID, UID;
        public DateTime JoinTime;
        public IPEndPoint RemoteEndpoint;
    }
    public class EventArgs<T>(T data) : EventArgs { public T Data = data; }
    public class UserEventArgs(SimpleUser user) : EventArgs { public SimpleUser User = user; }
    public class UserChatEventArgs(SimpleUser user, string message) : UserEventArgs(user) { public string Message = message; }

    public class MessageHandlerAttribute(string pattern) : Attribute { public string Pattern = pattern; }
    public class AMPDependencyAttribute(string name) : Attribute { }
    public class ScheduleableTaskAttribute(string description = null) : Attribute { }
    public class ScheduleableEventAttribute(string description) : Attribute { }
    public class JSONMethodAttribute : Attribute { }
    public class UserActionAttribute(string name) : Attribute { }
    public class RelatedSettingAttribute(string name) : Attribute { }
    public class ProvisionSettingAttribute(string name, string type, object defaultValue) : Attribute { }
    public class StringSelectionSourceAttribute(Type source, string member) : Attribute { }
    public class WebSettingAttribute(string name, string description, string invalidCharacters = null) : Attribute
    {
        public string InputType, HelpText;
        public int Weight;
    }

    public static class Extensions
    {
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args) => handler?.Invoke(sender, args);

        public static string ReadToEnd(this Stream stream)
        {
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        // The TimeDateStamp of the assembly file's PE (COFF) header, as local time.
        public static DateTime RetrieveLinkerTimestamp(this Assembly assembly)
        {
            var header = new byte[2048];
            using (var file = File.OpenRead(assembly.Location))
            {
                file.ReadExactly(header);
            }
            var peOffset = BitConverter.ToInt32(header, 0x3C);
            return DateTime.UnixEpoch.AddSeconds(BitConverter.ToUInt32(header, peOffset + 8)).ToLocalTime();
        }
    }
}
