// The start: does AMP's part and no more. It loads the module with the host's services, shows the
// console, players and chat, and passes each typed line to the application, its web methods or its console.
using Example;
using JC2MPModule;
using ModuleShared;
using System;
using System.Reflection;

// Any platform other than Windows is treated as Linux.
var module = new ModuleMain(new ConsoleLogger(), new JsonConfigSerializer(), OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux, new RunningTasksManager(), new FeatureManager());
module.Init(out var app, out var webMethods);
module.PostInit();

((IHasReadableConsole)app).ConsoleEntryAdded += (s, e) => Console.WriteLine($"{e.Data.Type} | {e.Data.Source} | {e.Data.Contents}");
((IHasSimpleUserList)app).UserJoins += (s, e) => Console.WriteLine($"Joined: {e.User.Name} ({e.User.Id})");
((IHasSimpleUserList)app).UserLeaves += (s, e) => Console.WriteLine($"Left: {e.User.Name} ({e.User.Id})");
((JC2MPApp)app).PlayerChats += (s, e) => Console.WriteLine($"Chat event: {e.User.Name}: {e.Message}");
Console.WriteLine("Commands: Start, Stop, Restart, Kill, Update; a web method and its argument (KickUserByID STEAM_0:1:42); anything else goes to the server's console.");

string line;
while ((line = Console.ReadLine()) != null)
{
    // This splits at the first space only, so a web method gets the rest of the line, spaces
    // included, as its one argument: "KickUserByID STEAM_0:1:42" gives ["KickUserByID",
    // "STEAM_0:1:42"].
    var words = line.Split(' ', 2);
    // Names match case-sensitively, so "start" goes to the server's console, not to Start.
    var appMethod = typeof(IApplicationWrapper).GetMethod(words[0]);
    var webMethod = webMethods.GetType().GetMethod(words[0]);
    try
    {
        // A bare application method name runs it; the same name followed by words goes to the
        // server's console.
        if (appMethod != null && words.Length == 1)
        {
            appMethod.Invoke(app, null);
        }
        else if (webMethod?.GetCustomAttribute<JSONMethodAttribute>() != null && words.Length == 2)
        {
            // Only methods marked [JSONMethod] are called, and always with exactly one string
            // argument.
            webMethod.Invoke(webMethods, [words[1]]);
        }
        else
        {
            ((IHasWriteableConsole)app).WriteLine(line);
        }
    }
    catch (Exception e)
    {
        // Reflection wraps an exception thrown inside the method in a TargetInvocationException,
        // so the inner message is the useful one.
        Console.WriteLine("Error: " + (e.InnerException ?? e).Message);
    }
    // The state is printed after every line, including one that failed.
    Console.WriteLine("State: " + app.State);
}
