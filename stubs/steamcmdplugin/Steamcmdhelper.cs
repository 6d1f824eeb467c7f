// Stand-in for AMP's SteamCMD plug-in (steamcmdplugin), which no registry serves; SteamCMD can't reach
// Steam here, so an install copies the local depot folder depot/<appId>/ beside this assembly.
using ModuleShared;
using System;
using System.IO;

namespace steamcmdplugin
{
    public class Steamcmdhelper
    {
        public record AppInfo(int AppId);

        public class UpdateProgressChangedEventArgs : EventArgs
        {
            public bool Finished, Error;
        }

        public AppInfo CurrentApp { get; set; }
        public string WorkingDirectory { get; set; }
        public event EventHandler<EventArgs<string>> SteamCMDConsoleOutput;
        public event EventHandler<UpdateProgressChangedEventArgs> UpdateProgressChange;

        public AppInfo GetAppInfo(int appId) => new AppInfo(appId);

        // Installs the current app into WorkingDirectory/<appId>/ before it returns.
        public RunningTask UpdateAndInstallApplication(string name)
        {
            var appId = CurrentApp.AppId.ToString();
            var depot = Path.Combine(AppContext.BaseDirectory, "depot", appId);
            var target = Path.Combine(WorkingDirectory, appId);
            Output($"Installing {name} (app {appId}) into {target}");
            if (!Directory.Exists(depot))
            {
                Output($"Error: no depot for app {appId} at {depot}");
                UpdateProgressChange.InvokeSafe(this, new UpdateProgressChangedEventArgs { Error = true });
                return new RunningTask();
            }
            foreach (var file in Directory.GetFiles(depot, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(target, Path.GetRelativePath(depot, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(file, destination, true);
                Output("Installed " + destination);
            }
            Output($"App {appId} fully installed");
            UpdateProgressChange.InvokeSafe(this, new UpdateProgressChangedEventArgs { Finished = true });
            return new RunningTask();
        }

        private void Output(string line) => SteamCMDConsoleOutput.InvokeSafe(this, new EventArgs<string>(line));
    }
}
