/*
 * Exposes player actions to the web API. Every method looks up a tracked user by the Steam ID that
 * PlayerJoin recorded and does nothing when none matches. Ban and kick write console commands
 * using the player's name, and the other actions delegate to JC2MPApp, which addresses the player
 * by session ID. No method reports failure, and commands sent while the server is stopped are
 * dropped by WriteLine.
 */
using ModuleShared;
using System.Linq;

namespace JC2MPModule
{
    internal class WebMethods : WebMethodsBase
    {
        private readonly IRunningTasksManager taskMgr;
        private readonly ILogger log;
        private readonly JC2MPApp app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, JC2MPApp app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        [UserAction("Ban player")]
        public void BanUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            // The server command takes the display name, so the ID is only used to find the
            // matching user.
            app.WriteLine("ban " + user.Name);
        }

        [JSONMethod]
        [UserAction("Kick player")]
        public void KickUserByID(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.WriteLine("kick " + user.Name);
        }

        [JSONMethod]
        [UserAction("Cars?!?")]
        public void AMPCars(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.AMPCars(user);
        }

        [JSONMethod]
        [UserAction("Strip Weapons")]
        public void AMPDisarm(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.AMPDisarm(user);
        }

        [JSONMethod]
        [UserAction("Kill")]
        public void AMPKill(string ID)
        {
            var user = app.Users.Where(u => u.Id == ID).FirstOrDefault();
            if (user == null)
            {
                return;
            }
            app.AMPKill(user);
        }
    }
}
