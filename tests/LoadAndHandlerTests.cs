/*
 * Tests that load the module through ModuleFixture and feed lines straight to ProcessOutput,
 * without starting a server, so the [MessageHandler] methods and the user list can be checked with
 * no process. LoadTests passes a config that the fixture writes to JC2MPConfig.json before
 * ModuleMain is built. The module's settings are read from that file, and the test checks the port
 * from it.
 */
using ModuleShared;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class LoadTests() : ModuleFixture("{\"JC2MP\":{\"Port\":7790}}")
    {
        [Fact]
        public void ModuleLoadsSettingsAndPassesSteamCMDOutputToTheConsole()
        {
            Assert.Equal(7790, module.settings.JC2MP.Port);
            Assert.Equal("JC2MPModule.WebMethods", webMethods.GetType().FullName);

            // No wait follows, so the SteamCMD install lines must already be in ConsoleEntries
            // when Update returns.
            app.Update();

            Assert.Contains(app.ConsoleEntries, e => e.Source == "SteamCMD" && e.Contents.StartsWith("Installing Just Cause 2"));
        }
    }

    public class HandlerTests : ModuleFixture
    {
        [Fact]
        public void TimestampedServerLineBecomesAConsoleEntry()
        {
            // True means at least one matching handler returned true. The padded level "info    "
            // is expected to arrive as the trimmed Source "info".
            Assert.True(app.ProcessOutput("12:00:00 | [info    ] | Loading scripts"));
            Assert.Contains(app.ConsoleEntries, e => e.Source == "info" && e.Contents == "Loading scripts");
            // A line that matches no handler pattern returns false and adds no entry.
            Assert.False(app.ProcessOutput("no timestamp here"));
        }

        [Fact]
        public void JoinAndLeaveLinesKeepTheUserList()
        {
            var joined = new List<SimpleUser>();
            var left = new List<SimpleUser>();
            app.UserJoins += (s, e) => joined.Add(e.User);
            app.UserLeaves += (s, e) => left.Add(e.User);

            // The join line carries the Steam id, then the name, session id and address, each in
            // parentheses.
            app.ProcessOutput("[PLAYER] STEAM_0:1:42 has joined: (Rico Rodriguez) (3) (10.1.2.3)");

            var user = Assert.Single(app.Users);
            Assert.Equal(("STEAM_0:1:42", "Rico Rodriguez", "3", "10.1.2.3"), (user.Id, user.Name, user.SessionID, user.RemoteEndpoint.Address.ToString()));
            Assert.Equal([user], joined);

            // A leave line for an id that is not in Users returns false and raises no UserLeaves.
            Assert.False(app.ProcessOutput("[PLAYER] STEAM_0:1:7 has left"));
            app.ProcessOutput("[PLAYER] STEAM_0:1:42 has left");

            Assert.Empty(app.Users);
            Assert.Equal([user], left);

            // An address with a port keeps the port in RemoteEndpoint. The earlier join, without a
            // port, gave only the address.
            app.ProcessOutput("[PLAYER] STEAM_0:1:43 has joined: (Sheldon) (4) (10.1.2.4:5000)");
            Assert.Equal("10.1.2.4:5000", Assert.Single(app.Users).RemoteEndpoint.ToString());
        }

        [Fact]
        public void ChatFromAKnownPlayerIsShownAndRaised()
        {
            var chats = new List<string>();
            app.PlayerChats += (s, e) => chats.Add(e.User.Name + ": " + e.Message);
            app.ProcessOutput("[PLAYER] STEAM_0:1:42 has joined: (Rico) (0) (127.0.0.1)");

            // Chat is matched to a user by Name. An unknown sender gets no event and no Chat
            // entry, and ProcessOutput returns false.
            Assert.False(app.ProcessOutput("[chat]: <Stranger>: hi"));
            Assert.Empty(chats);
            Assert.DoesNotContain(app.ConsoleEntries, e => e.Type == "Chat");

            Assert.True(app.ProcessOutput("[chat]: <Rico>: hello there"));
            Assert.Equal(["Rico: hello there"], chats);
            Assert.Contains(app.ConsoleEntries, e => e.Type == "Chat" && e.Source == "Rico" && e.Contents == "hello there");
        }
    }
}
