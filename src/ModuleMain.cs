/*
 * Creates the application wrapper and web methods, and wires SteamCMD into them. The constructor
 * loads the stored config. Init builds one JC2MPApp that both the returned application and
 * WebMethods share. PostInit must follow Init: it obtains the SteamCMD helper, points it at the
 * app number and install directory used by JC2MPApp, forwards SteamCMD output into the app's
 * console, and only then lets the app subscribe to update progress.
 */
using ModuleShared;
using steamcmdplugin;
using System.Collections.Generic;

namespace JC2MPModule
{
    [AMPDependency("steamcmdplugin")]
    public class ModuleMain : AppModule
    {
        public ILogger log;
        public IRunningTasksManager taskmgr;
        public JC2MPConfig settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public Steamcmdhelper steamcmd;
        private JC2MPApp app;
        public IFeatureManager features;
        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            taskmgr = taskManager;
            this.config = config;
            os = currentPlatform;
            this.features = features;
            settings = config.Load<JC2MPConfig>();
        }

        public override void Init(out IApplicationWrapper Application, out ModuleShared.WebMethodsBase APIMethods)
        {
            app = new JC2MPApp(this);
            Application = app;
            APIMethods = new WebMethods(taskmgr, log, app);
        }

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            steamcmd.CurrentApp = steamcmd.GetAppInfo(261140);
            // Copied once here, so later changes to SteamCMDPath do not reach the helper until
            // PostInit runs again.
            steamcmd.WorkingDirectory = settings.JC2MP.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (object s, EventArgs<string> e) =>
            {
                app.InjectOuput("SteamCMD",e.Data);
            };
            // Runs last because the app's subscription needs the steamcmd field assigned above.
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores
        {
            get
            {
                yield return settings;
            }
        }
    }
}
