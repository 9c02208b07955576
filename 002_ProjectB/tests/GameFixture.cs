using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// One GameManager for the whole run, started as Program.Main starts it (needs a display: tools/headless).
    /// Test code runs on the game thread between frames, and keys reach the game as X key events (xdotool).
    /// Saves go to a folder of the run (XDG_DATA_HOME), not the user's.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        /// <summary>
        /// A new folder per run, so saves never meet those of another run; Dispose deletes it.
        /// </summary>
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "projectb-tests-" + Guid.NewGuid().ToString("N"));
        public GameManager Game;
        public bool SawReadyBeforeStart;
        private readonly ConcurrentQueue<Action> m_actions = new ConcurrentQueue<Action>();
        private readonly Thread m_thread;
        private Exception m_failure;

        /// <summary>
        /// Runs every queued action on the game thread, in queue order, during the game's Update.
        /// </summary>
        private sealed class Pump : GameComponent
        {
            private readonly GameFixture m_fixture;
            public Pump(GameFixture fixture) : base(fixture.Game) { m_fixture = fixture; }
            public override void Update(GameTime gameTime)
            {
                Action action;
                while (m_fixture.m_actions.TryDequeue(out action))
                {
                    action();
                }
            }
        }

        public GameFixture()
        {
            // Set before the game thread starts, so the game sees the run's folder on its first
            // read.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            m_thread = new Thread(() =>
            {
                try
                {
                    using (GameManager game = new GameManager())
                    {
                        Game = game;
                        game.Components.Add(new Pump(this));
                        game.Run();
                    }
                }
                catch (Exception e)
                {
                    // Kept so the next Run throws it instead of waiting for a game thread that has
                    // stopped.
                    m_failure = e;
                }
            });
            m_thread.Start();
            // Game is assigned on the game thread; until then Wait checks the condition on this
            // thread.
            Wait(() => Game != null, 60);
        }

        /// <summary>Runs the function on the game thread at the start of the next frame.</summary>
        public T Run<T>(Func<T> function)
        {
            if (m_failure != null) throw new Exception("the game stopped", m_failure);
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            m_actions.Enqueue(() =>
            {
                try { result = function(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            // Two minutes allows for a slow frame, such as loading, before the run counts as
            // stuck.
            Assert.True(done.Wait(TimeSpan.FromSeconds(120)), "the game thread did not come round");
            if (error != null) throw new Exception("on the game thread", error);
            return result;
        }

        public void Run(Action action)
        {
            Run(() => { action(); return true; });
        }

        /// <summary>Waits until the condition, checked on the game thread, holds.</summary>
        public void Wait(Func<bool> condition, double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!(Game != null ? Run(condition) : condition()))
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Thread.Sleep(20);
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Run(() => true);
            }
        }

        /// <summary>Holds a key (an X key name, e.g. "Return", "e", "Left") for the given time.</summary>
        public static void Key(string key, double seconds)
        {
            Xdotool("keydown " + key);
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Xdotool("keyup " + key);
            // A short pause after key up so the game sees the release before the next key arrives.
            Thread.Sleep(200);
        }

        public static void Xdotool(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        /// <summary>From the load screen into flight, once: wait for "ready", then Enter.</summary>
        public void EnsureFlying()
        {
            // Scenarios is null early in start-up, so it is checked before World is read.
            if (Run(() => Game.Scenarios != null && Game.Scenarios.World.GameLoaded))
            {
                return;
            }
            Wait(() => Game.GameSettings.Status == GameSettings.GameStatus.Unconfirmed, 600);
            // Set only when this call went through the load screen itself.
            SawReadyBeforeStart = true;
            Key("Return", 0.3);
            Wait(() => Game.GameSettings.Status == GameSettings.GameStatus.Started, 60);
        }

        /// <summary>Back to flying with no overlay, as the player would get there.</summary>
        public void ToScene(ScenarioManager.Scene scene)
        {
            EnsureFlying();
            RunTime runTime = Run(() => Game.RunTime);
            Run(() =>
            {
                Game.Scenarios.DeactivateOverlay(runTime);
                if (Game.Scenarios.CurrentScene != scene)
                {
                    Game.Scenarios.RequestScene(scene, runTime);
                }
            });
            // Three frames for the overlay change and scene request to take effect.
            Frames(3);
        }

        public void Dispose()
        {
            if (Game != null && m_failure == null)
            {
                // Exit is queued only while the game still runs; the join is capped at 60 s so a
                // hung game cannot stop cleanup.
                m_actions.Enqueue(() => Game.Exit());
            }
            m_thread.Join(TimeSpan.FromSeconds(60));
            if (Directory.Exists(DataHome))
            {
                Directory.Delete(DataHome, true);
            }
        }
    }

    /// <summary>
    /// Every class marked [Collection("Game")] gets this one fixture, made once and disposed after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
