/*
 * Holds the module's stored settings in one JC2MP section. Port, bind IP and player limit become
 * the server's command-line arguments, and the SteamCMD path is where the server is installed and
 * run from.
 */
using ModuleShared;

namespace JC2MPModule
{
    public class JC2MPConfig : SettingStore
    {
        public JC2MPSettings JC2MP = new JC2MPSettings();

        public class JC2MPSettings : SettingSectionStore
        {
            [RelatedSetting("IP")]
            [ProvisionSetting("Port Number", "UDPPort", 7777)]
            [WebSetting("Server Port", "Which port the JC2MP server should listen on.", invalidCharacters: "", InputType = "UDPPort", HelpText = "UDP", Weight = 10)]
            public int Port = 7777;
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource")]
            [ProvisionSetting("IP Binding", "IPAddress", "0.0.0.0")]
            [WebSetting("Server IP Address", "Which IP address the JC2MP server should listen on. Leave blank to use any available interface.", InputType = "IPAddress", Weight = 10)]
            public string IP;
            [ProvisionSetting("Maximum Players", null, 5000)]
            [WebSetting("Max Players", "How many players can be on the server at 1 time.", Weight = 10)]
            public int Players = 5000;

            /// <summary>
            /// A relative path, so it resolves against the module process's working directory.
            /// </summary>
            public string SteamCMDPath = "./jc2mp/";
        }
    }
}
