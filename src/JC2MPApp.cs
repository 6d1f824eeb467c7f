/*
 * Wraps a game server process and drives it through its console. StartGameServer installs the
 * server through SteamCMD when its executable is missing, prepares config.lua and the embedded
 * amp.lua script, then launches the process with redirected streams. Non-empty output lines go to
 * ProcessOutput, and the methods tagged with MessageHandler patterns parse the lines those
 * patterns describe; a line that ProcessOutput does not report as handled is logged as plain
 * console text. Join, leave and chat lines keep the Users list and raise events. Setting replies
 * are mirrored into a dictionary saved to jc2settings.json and replayed once the server reports
 * startup, and the State value carries restart intent from StopApplication to the exit handler.
 */
using ModuleShared;
using Newtonsoft.Json;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace JC2MPModule
{
    [AMPDependency("steamcmdplugin")]
    public class JC2MPApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// A record gives value equality over Node and Name, so a freshly built Setting with the
        /// same pair finds the existing dictionary key in SettingValue.
        /// </summary>
        [Serializable]
        private record Setting
        {
            public string Node;
            public string Name;
        }

        private readonly ModuleMain module;
        /// <summary>
        /// Stays null until ServerReady runs, where it is either loaded from jc2settings.json or
        /// created empty.
        /// </summary>
        private Dictionary<Setting, string> Settings;
        /// <summary>
        /// Only Windows and Linux have entries, so any other module.os value makes the path lookups
        /// throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<SupportedOS, string> JC2MPAppPath = new Dictionary<SupportedOS, string>
        {
            { SupportedOS.Windows, "JcmpServer.exe" },
            { SupportedOS.Linux, "Jcmp-Server" }
        };

        public JC2MPApp(ModuleMain module)
            :base(null)
        {
            this.module = module;
            Users = new List<SimpleUser>();
        }

        /// <summary>
        /// A line like "12:03:45 | [Info  ] | Hello" gives Source "Info" and Contents "Hello"; at
        /// least one whitespace character must precede the closing bracket, so "[Info]" does not
        /// match.
        /// </summary>
        [MessageHandler("[0-9]{1,2}:[0-9]{1,2}:[0-9]{1,2} \\| \\[(.+?)\\s+?\\] \\| (.+)")]
        internal bool ConsoleMessage(Match match)
        {
            var e = new ConsoleEntry
            {
                Contents = match.Groups[2].Value,
                Source = match.Groups[1].Value,
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(e);
            module.log.ConsoleOutput(match.Groups[0].Value);
            return true;
        }

        /// <summary>
        /// Sends a GetSetting right after the SetSetting, so the server answers with a "Setting
        /// value:" line that SettingValue records.
        /// </summary>
        private void SetSetting(string Node, string Name, string Value)
        {
            WriteLine("SetSetting " + Node + " " + Name + " " + Value);
            GetSetting(Node, Name);
        }
        private void GetSetting(string Node, string Name)
        {
            WriteLine("GetSetting " + Node + " " + Name);
        }

        /// <summary>
        /// "Setting value: Server - MaxPlayers = 32" gives Node "Server", Name "MaxPlayers" and
        /// Value "32"; the groups are greedy, so extra " - " or " = " separators split at the last
        /// workable one.
        /// </summary>
        [MessageHandler("Setting value: (.+) - (.+) = (.+)")]
        internal bool SettingValue(Match match)
        {
            string Node = match.Groups[1].Value;
            string Name = match.Groups[2].Value;
            string Value = match.Groups[3].Value;
            Setting s = new Setting
            {
                Node = Node,
                Name = Name,
            };
            if (Settings.ContainsKey(s))
            {
                Settings[s] = Value;
            }
            else
            {
                Settings.Add(s, Value);
            }
            // The settings are saved as a list of pairs so each key keeps its Node and Name as a
            // JSON object, instead of becoming a dictionary key string. The relative file name
            // resolves against the module process's working directory, not the server directory.
            var text = JsonConvert.SerializeObject(Settings.ToList());
            File.WriteAllText("jc2settings.json", text);
            return true;
        }

        [MessageHandler("Server started up successfully")]
        internal bool ServerReady(Match match)
        {
            // Settings must be assigned before the replay loop, because each SetSetting triggers
            // reply lines that SettingValue writes into this dictionary.
            State = ApplicationState.Ready;
            if (File.Exists("jc2settings.json"))
            {
                Settings = JsonConvert.DeserializeObject<List<KeyValuePair<Setting, string>>>(File.ReadAllText("jc2settings.json")).ToDictionary(p => p.Key, p => p.Value);
                foreach (var setting in Settings)
                {
                    SetSetting(setting.Key.Node, setting.Key.Name, setting.Value);
                }
            }
            else
            {
                Settings = new Dictionary<Setting, string>();
            }
            return true;
        }

        [MessageHandler("\\[PLAYER\\] (STEAM_[0-5]:[01]:\\d+) has left")]
        internal bool PlayerLeave(Match match)
        {
            string SteamID = match.Groups[1].Value;
            var user = Users.Where(u => u.Id == SteamID).FirstOrDefault();
            // Returning false leaves Users untouched and raises no leave event for a Steam ID that
            // was never recorded as joined.
            if (user == null)
            {
                return false;
            }
            UserLeaves.InvokeSafe(this, new UserEventArgs(user));
            Users.Remove(user);
            return true;
        }

        /// <summary>
        /// Groups are Steam ID, player name, numeric session ID and the endpoint text. The commands
        /// AMPCars, AMPDisarm and AMPKill later address the player by the session ID.
        /// </summary>
        [MessageHandler("\\[PLAYER\\] (STEAM_[0-5]:[01]:\\d+) has joined: \\((.+?)\\) \\(([0-9]+)\\) \\((.+?)\\)")]
        internal bool PlayerJoin(Match match)
        {
            // The result of TryParse is ignored, so an unparsable endpoint leaves RemoteEndpoint
            // null, while the user is still added.
            IPEndPoint.TryParse(match.Groups[4].Value, out var EndPoint);
            var user = new SimpleUser
            {
                Id = match.Groups[1].Value,
                Name = match.Groups[2].Value,
                SessionID = match.Groups[3].Value,
                JoinTime = DateTime.UtcNow,
                RemoteEndpoint = EndPoint
            };
            Users.Add(user);
            UserJoins.InvokeSafe(this, new UserEventArgs(user));
            return true;
        }

        [ScheduleableEvent("A player sends a chat message")]
        public event EventHandler<UserChatEventArgs> PlayerChats;

        [MessageHandler("\\[chat\\]: \\<(.+?)\\>: (.+)")]
        internal bool ChatMessage(Match match)
        {
            string playerName = match.Groups[1].Value;
            string Message = match.Groups[2].Value;

            // Chat lines carry only a display name, so the sender is the first tracked user with
            // that name, and unknown names return false without logging the chat.
            var user = Users.Where(u => u.Name == playerName).FirstOrDefault();
            if (user == null)
            {
                return false;
            }

            var entry = new ConsoleEntry
            {
                Contents = Message,
                Source = playerName,
                SourceId = (user != null) ? user.UID : "Console",
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };
            AddConsoleEntry(entry);
            module.log.Chat(playerName, Message);
            PlayerChats.InvokeSafe(this, new UserChatEventArgs(user, Message));
            return true;
        }

        /// <summary>
        /// Needs module.steamcmd, which ModuleMain.PostInit sets just before calling this.
        /// </summary>
        internal void PostInit()
        {
            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        public bool IsGameServerInstalled()
        {
            // The install directory is named after the same number that ModuleMain passes to
            // GetAppInfo, under the configurable SteamCMD path.
            var jc2mpPath = Path.Combine(module.settings.JC2MP.SteamCMDPath, "261140");
            return File.Exists(Path.Combine(jc2mpPath, JC2MPAppPath[module.os]));
        }

        private void SetupProcess()
        {
            var jc2mpPath = Path.Combine(module.settings.JC2MP.SteamCMDPath, "261140");
            var exePath = Path.Combine(jc2mpPath, JC2MPAppPath[module.os]);
            var ip = string.IsNullOrWhiteSpace(module.settings.JC2MP.IP) ? "0.0.0.0" : module.settings.JC2MP.IP;
            var parameters = string.Format("--maxplayers {0} --bindip {1} --bindport {2}",
                module.settings.JC2MP.Players,
                ip,
                module.settings.JC2MP.Port);

            ApplicationProcess = new AMPProcess
            {
                Win32RequiresConsoleAssistant = true,
                LinuxRequiresBufferFix = true,
                StartInfo = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    RedirectStandardError = true,
                    ErrorDialog = false,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = jc2mpPath,
                    FileName = exePath,
                    Arguments = parameters
                },
                EnableRaisingEvents = true
            };
            ApplicationProcess.Exited += ApplicationProcess_Exited;
            ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;
            // Standard error goes to the same handler, so error lines are parsed and logged
            // exactly like normal output.
            ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
        }

        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data))
            {
                return;
            }
            var entry = new ConsoleEntry
            {
                Contents = e.Data,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            // The plain console entry is recorded only when ProcessOutput reports no handler took
            // the line, so parsed lines are not shown twice.
            if (!ProcessOutput(e.Data))
            {
                AddConsoleEntry(entry);
                module.log.ConsoleOutput(e.Data);
            }
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            // The restart intent must be read before State is overwritten with Stopped.
            var restartWanted = State == ApplicationState.Restarting;
            State = ApplicationState.Stopped;
            // No leave lines arrive after the process exits, so remaining users are dropped
            // without raising UserLeaves.
            Users.Clear();
            if (restartWanted)
            {
                Start();
            }
        }
        public void StartGameServer()
        {
            // If Update throws, the state becomes Crashed and nothing is launched; otherwise the
            // install is checked again below, and a missing executable still ends in Crashed.
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Updating;
                try
                {
                    Update();
                }
                catch
                {
                    State = ApplicationState.Crashed;
                    return;
                }
            }
            State = ApplicationState.Starting;
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Crashed;
                module.log.Warning("JC2MP is not installed!");
                return;
            }
            var jc2mpPath = Path.Combine(module.settings.JC2MP.SteamCMDPath, "261140");
            var configPath = Path.Combine(jc2mpPath,"config.lua");
            var defaultconfigPath = Path.Combine(jc2mpPath, "default_config.lua");
            // An existing config.lua is never overwritten, so user edits survive; only a missing
            // one is seeded from default_config.lua.
            if (!File.Exists(configPath) )
            {
                File.Copy(defaultconfigPath, configPath);
            }
            var luaPath = Path.Combine(jc2mpPath, "scripts/amp/server/");
            var ampLuaPath = Path.Combine(luaPath, "amp.lua");
            if (!File.Exists(ampLuaPath))
            {
                Directory.CreateDirectory(luaPath);
                var str = Assembly.GetExecutingAssembly().GetManifestResourceStream("JC2MPModule.amp.lua").ReadToEnd();
                File.WriteAllText(ampLuaPath, str);
                module.log.Debug("Writing first version of AMPLua");
            }
            else
            {
                var ampLuaFileInfo = new FileInfo(ampLuaPath);
                var ampLuaDate = ampLuaFileInfo.CreationTime;
                var dllDate = Assembly.GetExecutingAssembly().RetrieveLinkerTimestamp();
                // The embedded script is rewritten only when the file on disk was created before
                // this assembly was linked, so each newer module build refreshes it once.
                if (ampLuaDate < dllDate)
                {
                    var str = Assembly.GetExecutingAssembly().GetManifestResourceStream("JC2MPModule.amp.lua").ReadToEnd();
                    File.WriteAllText(ampLuaPath, str);
                    module.log.Debug("Writing new version of AMPLua");
                }
            }

            SetupProcess();

            ApplicationProcess.Start();
            // Running is set before the reads begin, so output handlers and WriteLine already see
            // a non-Stopped state.
            State = ApplicationState.Running;
            // These calls start the asynchronous reads that raise OutputDataReceived and
            // ErrorDataReceived; without them no console lines are processed.
            ApplicationProcess.BeginOutputReadLine();
            ApplicationProcess.BeginErrorReadLine();
        }

        [ScheduleableTask]
        public ActionResult Start()
        {
            StartGameServer();
            // Success is returned whatever state StartGameServer leaves behind, including Crashed.
            return ActionResult.Success;
        }

        [ScheduleableTask]
        public void Stop()
        {
            StopApplication(false);
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        [ScheduleableTask]
        public void Restart()
        {
            StopApplication(true);
        }

        public void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Stopped) 
            { 
                // State is changed before "exit" is written; since neither Restarting nor Stopping
                // blocks WriteLine, the command reaches the server, and ApplicationProcess_Exited
                // later acts on Restarting.
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                WriteLine("exit");
            }
        }

        public void Kill()
        {
            if (State != ApplicationState.Stopped) ApplicationProcess.Kill();
        }

        private void Steamcmd_UpdateProgressChange(object sender, Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // Finished is checked first, so a progress report with both flags set yields Stopped.
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }
            else if (e.Error)
            {
                State = ApplicationState.Crashed;
            }
        }

        public RunningTask Update()
        {
            State = ApplicationState.Updating;
            // Sets Updating and hands back the running task from SteamCMD; the progress handler
            // later moves the state to Stopped or Crashed.
            return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
        }

        public int MaxUsers
        {
            get
            {
                return module.settings.JC2MP.Players;
            }
        }

        public string ApplicationName
        {
            get
            {
                return "Just Cause 2 Mutiplayer";
            }
        }

        public string ModuleName
        {
            get
            {
                return "JC2MPModule";
            }
        }

        public void WriteLine(string message)
        {
            // Commands are dropped while Stopped or Sleeping, when there is no live process input
            // to write to.
            if (State != ApplicationState.Stopped && State != ApplicationState.Sleeping)
                ApplicationProcess.StandardInput.WriteLine(message);
        }

        public List<SimpleUser> Users { get; private set; }

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;

        public string BaseDirectory {
            get
            {
                return module.settings.JC2MP.SteamCMDPath;
            }
            set
            {
                // Every install, executable and config path is recomputed from this value on each
                // call, so a change applies at the next start.
                module.settings.JC2MP.SteamCMDPath = value;
            }
        }

        [ScheduleableTask("Cars?!?!")]
        public void AMPCars(SimpleUser User)
        {
            // Each of these three commands names the player by the session ID parsed from the join
            // line, not by the Steam ID.
            WriteLine("AMPCar " + User.SessionID);
        }

        [ScheduleableTask("Remove all weapons")]
        public void AMPDisarm(SimpleUser User)
        {
            WriteLine("AMPDisarm " + User.SessionID);
        }

        [ScheduleableTask("Kill the player")]
        public void AMPKill(SimpleUser User)
        {
            WriteLine("AMPKill " + User.SessionID);
        }
    }
}
