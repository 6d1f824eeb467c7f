using ModuleShared;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Each test runs the JC2MP server stand-in through the module, from an empty working directory.
    public class ServerTests() : ModuleFixture("{\"JC2MP\":{\"Port\":7791,\"IP\":\"127.0.0.1\",\"Players\":2}}")
    {
        /// <summary>
        /// readyLines is the total number of start-up lines expected so far, not those of this
        /// start. The third start in StopRestartAndKill passes 3.
        /// </summary>
        private void StartAndWaitForReady(int readyLines = 1)
        {
            app.Start();
            WaitFor(() => app.State == ApplicationState.Ready && ServerSaid("Server started up successfully") == readyLines);
        }

        /// <summary>
        /// Counts only entries whose whole Contents equal the text.
        /// </summary>
        private int ServerSaid(string text) => app.ConsoleEntries.Count(e => e.Contents == text);

        /// <summary>
        /// The user count is read before the join command is written, so the wait looks for exactly
        /// one more user.
        /// </summary>
        private void Join(string name, string steamId)
        {
            var players = app.Users.Count;
            app.WriteLine($"join {name} {steamId} 127.0.0.1");
            WaitFor(() => app.Users.Count == players + 1);
        }

        /// <summary>
        /// Uses the runtime type because WebMethodsBase declares none of these methods. An
        /// exception inside the method surfaces wrapped by Invoke.
        /// </summary>
        private void CallWebMethod(string name, string id) => webMethods.GetType().GetMethod(name).Invoke(webMethods, [id]);

        [Fact]
        public void StartInstallsTheServerAndRunsItWithTheSettings()
        {
            StartAndWaitForReady();

            // The install goes under jc2mp/261140 relative to the working directory, which is why
            // a fresh directory per test matters.
            Assert.Contains(app.ConsoleEntries, e => e.Source == "SteamCMD" && e.Contents == "App 261140 fully installed");
            Assert.True(File.Exists("jc2mp/261140/config.lua"));
            Assert.Contains("Console:Subscribe(\"AMPCar\"", File.ReadAllText("jc2mp/261140/scripts/amp/server/amp.lua"));
            Assert.Equal(1, ServerSaid("Listening on 127.0.0.1:7791 for 2 players"));
        }

        [Fact]
        public void StopRestartAndKill()
        {
            StartAndWaitForReady();
            // After a restart, the second start-up line counts toward the total of 2.
            app.Restart();
            WaitFor(() => app.State == ApplicationState.Ready && ServerSaid("Server started up successfully") == 2);

            // The restart already logged one shutdown, so the stop brings the total to 2.
            app.Stop();
            WaitFor(() => app.State == ApplicationState.Stopped && ServerSaid("Server shut down") == 2);

            StartAndWaitForReady(3);
            // Kill ends the process without its shutdown message, so the count stays at 2 after
            // the state returns to Stopped.
            app.Kill();
            WaitFor(() => app.State == ApplicationState.Stopped);
            Assert.Equal(2, ServerSaid("Server shut down"));
        }

        [Fact]
        public void PlayersJoinChatAndQuitUpToTheLimit()
        {
            var events = new List<string>();
            app.UserJoins += (s, e) => events.Add("joined " + e.User.Name);
            app.UserLeaves += (s, e) => events.Add("left " + e.User.Name);
            app.PlayerChats += (s, e) => events.Add(e.User.Name + ": " + e.Message);
            StartAndWaitForReady();

            Join("Rico", "STEAM_0:1:42");
            Join("Sheldon", "STEAM_0:1:43");
            // This third join exceeds the two-player limit, so the user count does not change, and
            // the wait is on the refusal line instead.
            app.WriteLine("join Kane STEAM_0:1:44 127.0.0.1");
            WaitFor(() => ServerSaid("Refused Kane: the server is full") == 1);
            app.WriteLine("chat Rico hello there");
            app.WriteLine("quit Rico");
            WaitFor(() => app.Users.Count == 1);

            Assert.Equal("Sheldon", app.Users.Single().Name);
            // Kane appears nowhere in the events list, because a refused join raises no UserJoins.
            Assert.Equal(["joined Rico", "joined Sheldon", "Rico: hello there", "left Rico"], events);
        }

        [Fact]
        public void KickAndBanRemoveThePlayerAndUnknownIdsWriteNothing()
        {
            StartAndWaitForReady();
            Join("Rico", "STEAM_0:1:42");
            Join("Sheldon", "STEAM_0:1:43");

            CallWebMethod("KickUserByID", "STEAM_0:1:42");
            CallWebMethod("BanUserByID", "STEAM_0:1:43");
            WaitFor(() => app.Users.Count == 0);
            // Sheldon was banned, so this rejoin is refused and logs the "Refused Sheldon: banned"
            // line.
            app.WriteLine("join Sheldon STEAM_0:1:43 127.0.0.1");
            // These ids belong to no player, so neither call may add a " was " line or an entry
            // from the error source.
            CallWebMethod("KickUserByID", "STEAM_0:1:99");
            CallWebMethod("BanUserByID", "STEAM_0:1:99");
            // Rico was only kicked, so the rejoin succeeds. Written last, it is what the test
            // waits on before checking the earlier lines.
            app.WriteLine("join Rico STEAM_0:1:42 127.0.0.1");
            WaitFor(() => app.Users.Count == 1);

            Assert.Equal(["Rico was kicked", "Sheldon was banned", "Refused Sheldon: banned"],
                app.ConsoleEntries.Where(e => e.Contents.Contains(" was ") || e.Contents.StartsWith("Refused")).Select(e => e.Contents));
            Assert.DoesNotContain(app.ConsoleEntries, e => e.Source == "error");
        }

        [Fact]
        public void SettingsSetFromTheConsoleAreSentAgainAfterARestart()
        {
            StartAndWaitForReady();
            app.WriteLine("SetSetting World Time 12");
            app.WriteLine("SetSetting World TimeStep 2");
            // Time is set twice, and only its last value, 15, is expected to be sent again after
            // the restart.
            app.WriteLine("SetSetting World Time 15");
            WaitFor(() => ServerSaid("Setting value: World - Time = 15") == 1);
            var beforeRestart = app.ConsoleEntries.Count;

            app.Restart();
            // Four such lines are awaited after the restart but collapse to two distinct ones, one
            // per setting.
            WaitFor(() => app.ConsoleEntries.Skip(beforeRestart).Count(e => e.Contents.StartsWith("Setting value: ")) == 4);

            Assert.Equal(["Setting value: World - Time = 15", "Setting value: World - TimeStep = 2"],
                app.ConsoleEntries.Skip(beforeRestart).Select(e => e.Contents).Where(c => c.StartsWith("Setting value: ")).Distinct().Order());
            // The file holds one entry per setting, not one per command, so the three commands
            // leave two entries.
            Assert.Equal(2, JArray.Parse(File.ReadAllText("jc2settings.json")).Count);
        }

        [Fact]
        public void CarsDisarmAndKillReachThePlayer()
        {
            StartAndWaitForReady();
            Join("Sheldon", "STEAM_0:1:43");
            Join("Rico", "STEAM_0:1:42");

            // Each web method takes the Steam id. Both players have joined, and the log lines must
            // name Rico, not Sheldon.
            CallWebMethod("AMPCars", "STEAM_0:1:42");
            CallWebMethod("AMPDisarm", "STEAM_0:1:42");
            CallWebMethod("AMPKill", "STEAM_0:1:42");

            // The kill line is awaited, and then the vehicle and disarm lines are checked once.
            WaitFor(() => ServerSaid("Set the health of Rico to 0") == 1);
            Assert.Equal(1, ServerSaid("Created vehicle 1 (model 91) at (-6550, 209, -3290)"));
            Assert.Equal(1, ServerSaid("Cleared the weapons of Rico"));
        }
    }
}
