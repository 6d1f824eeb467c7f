/*
 * Base of every test class, so each test gets its own temporary working directory, made current
 * before the module loads, with an optional JC2MPConfig.json written there. The module is then
 * built and initialised like the example's, and the application is cast to JC2MPApp for its user
 * list, parser and chat event. Dispose kills a server that is still running and deletes the
 * directory.
 */
using Example;
using JC2MPModule;
using ModuleShared;
using System;
using System.IO;
using System.Threading;
using Xunit;

// The module's paths are relative to the working directory, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Loads ModuleMain as the example does, in a new temporary working directory.
    public class ModuleFixture : IDisposable
    {
        protected readonly ModuleMain module;
        protected readonly JC2MPApp app;
        protected readonly WebMethodsBase webMethods;
        /// <summary>
        /// A field initialiser runs before the constructor body, so the directory exists when it is
        /// made current.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory("jc2mp").FullName;

        public ModuleFixture(string config = null)
        {
            // This must come before the config is written and ModuleMain is built, because the
            // serializer reads a path relative to the working directory.
            Directory.SetCurrentDirectory(directory);
            if (config != null)
            {
                File.WriteAllText("JC2MPConfig.json", config);
            }
            module = new ModuleMain(new ConsoleLogger(), new JsonConfigSerializer(), SupportedOS.Linux, new RunningTasksManager(), new FeatureManager());
            module.Init(out var application, out webMethods);
            module.PostInit();
            app = (JC2MPApp)application;
        }

        /// <summary>
        /// Polls up to 200 times at 50 ms, about ten seconds. The final assert fails the test if
        /// the condition never became true, and a condition already true returns without sleeping.
        /// </summary>
        protected static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            // The process is waited on after Kill so that it has ended before its directory is
            // deleted.
            if (app.State != ApplicationState.Stopped && app.ApplicationProcess != null)
            {
                app.Kill();
                app.ApplicationProcess.WaitForExit();
            }
            Directory.Delete(directory, true);
        }
    }
}
