using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

namespace Program
{
    /// <summary>
    /// The engine's part: runs the [RuntimeInitializeOnLoadMethod] methods, loads the first scene and runs frames until
    /// Application.Quit, "quit" on standard input, or the limit.
    /// Usage: Program [--scene &lt;path&gt;] [--frames N | --seconds S] [--unattended]
    /// </summary>
    public static class Start
    {
        public const string FirstScene = "Scenes/Login";

        public static int Main(string[] args)
        {
            var scene = FirstScene;
            var frames = int.MaxValue;
            var seconds = double.MaxValue;
            for (var i = 0; i < args.Length; i += 2)
            {
                // Switches the parts read from the process's command line themselves (UnattendedLaunch).
                if (args[i] == "--unattended") { i--; continue; }
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (value == null ? null : args[i])
                {
                    case "--scene": scene = value; break;
                    case "--frames" when int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var f): frames = f; break;
                    case "--seconds" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var s): seconds = s; break;
                    default:
                        Console.Error.WriteLine("usage: Program [--scene <path>] [--frames N | --seconds S] [--unattended]");
                        return 2;
                }
            }

            var previousContext = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Engine.Context);
            try
            {
                return Run(scene, frames, seconds);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previousContext);
            }
        }

        private static int Run(string scene, int frames, double seconds)
        {
            // Like a player, the program's data folder lies next to it unless a setting names another.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("UNITY_DATA_PATH")))
                Application.dataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
            SceneCatalog.RegisterAll();
            if (!Application.CanStreamedLevelBeLoaded(scene))
            {
                Console.Error.WriteLine($"no scene '{scene}'; the scenes: {string.Join(", ", Engine.ScenePaths)}");
                return 2;
            }
            var assemblies = new[] { typeof(Start).Assembly };
            Engine.RunInitializers(assemblies, RuntimeInitializeLoadType.SubsystemRegistration);
            Engine.RunInitializers(assemblies, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Engine.RunInitializers(assemblies, RuntimeInitializeLoadType.BeforeSplashScreen);
            Engine.RunInitializers(assemblies, RuntimeInitializeLoadType.BeforeSceneLoad);
            Engine.LoadFirstScene(scene);
            Engine.RunInitializers(assemblies, RuntimeInitializeLoadType.AfterSceneLoad);
            ConsoleInput.Attach(Console.In);

            var clock = Stopwatch.StartNew();
            var period = Engine.FrameDelta;
            var previous = clock.Elapsed;
            for (var frame = 0; frame < frames && clock.Elapsed.TotalSeconds < seconds && !Engine.QuitRequested; frame++)
            {
                var started = clock.Elapsed;
                // Game time advances by the real time the last frame took, capped as the engine caps it.
                if (frame > 0) Engine.FrameDelta = (float)Math.Min((started - previous).TotalSeconds, Time.maximumDeltaTime);
                previous = started;
                Engine.Frame();
                var rest = TimeSpan.FromSeconds(period) - (clock.Elapsed - started);
                if (rest > TimeSpan.Zero) Thread.Sleep(rest);
            }
            Engine.FrameDelta = period;

            Engine.Shutdown();
            return Application.ExitCode;
        }
    }
}
