/*
 * Integration tests drive the running game through GameFixture. They change scenes, send named
 * keys with GameFixture.Key, and read game state back through F.Run. They cover the pause overlay,
 * the world builder's place, delete, undo and terrain tools, the undo queue and the builder's
 * autosave. Every test shares one game, so each first moves to the scene it needs. Counts are
 * measured relative to whatever earlier tests left behind.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The "Game" collection makes xunit share one GameFixture with SaveTests and run these tests
    /// one at a time.
    /// </summary>
    [Collection("Game")]
    public class OverlayAndBuilderTests
    {
        private readonly GameFixture F;
        public OverlayAndBuilderTests(GameFixture fixture) { F = fixture; }

        // only inside code that runs on the game thread
        private World World { get { return F.Game.Scenarios.World; } }

        [Fact]
        public void StartOpensTheOverlayWhichPausesFlightAndSwitchesToTheBuilderAndBack()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            GameFixture.Key("Return", 0.2);
            // Return opens the overlay, and while it is open, holding e must leave the kite's
            // position unchanged.
            Vector3 before = F.Run(() => World.Kite.Entity.Spatial.Position);
            GameFixture.Key("e", 1.0);
            Assert.Equal(before, F.Run(() => World.Kite.Entity.Spatial.Position));

            // With the overlay open, g switches to the builder.
            GameFixture.Key("g", 0.2);
            Assert.Equal(ScenarioManager.Scene.WorldBuilder, F.Run(() => F.Game.Scenarios.CurrentScene));

            // Reopening the overlay in the builder and pressing g returns to Game, so the same key
            // toggles between the two scenes.
            GameFixture.Key("Return", 0.2);
            GameFixture.Key("g", 0.2);
            Assert.Equal(ScenarioManager.Scene.Game, F.Run(() => F.Game.Scenarios.CurrentScene));

            // B closes it and flight goes on
            GameFixture.Key("Return", 0.2);
            GameFixture.Key("h", 0.2);
            before = F.Run(() => World.Kite.Entity.Spatial.Position);
            // With the overlay closed, holding e must move the kite, and the scene must stay Game.
            GameFixture.Key("e", 1.5);
            Assert.NotEqual(before, F.Run(() => World.Kite.Entity.Spatial.Position));
            Assert.Equal(ScenarioManager.Scene.Game, F.Run(() => F.Game.Scenarios.CurrentScene));
        }

        [Fact]
        public void BuilderEditsChangeTheWorldThatIsFlown()
        {
            F.ToScene(ScenarioManager.Scene.WorldBuilder);
            // The counts are captured first because the shared world may already hold props and
            // gates from earlier tests.
            int props = F.Run(() => World.PropWorld.Count);
            int gates = F.Run(() => World.Gates.Gates.Count);

            GameFixture.Key("g", 0.2);                         // place (the catalogue starts at the gate)
            Assert.Equal(props + 1, F.Run(() => World.PropWorld.Count));
            GameFixture.Key("y", 0.2);                         // undo the placement
            Assert.Equal(props, F.Run(() => World.PropWorld.Count));
            GameFixture.Key("g", 0.2);                         // place again
            Assert.Equal(props + 1, F.Run(() => World.PropWorld.Count));
            GameFixture.Key("h", 0.2);                         // delete the closest
            Assert.Equal(props, F.Run(() => World.PropWorld.Count));
            GameFixture.Key("y", 0.2);                         // undo the deletion
            Assert.Equal(props + 1, F.Run(() => World.PropWorld.Count));

            GameFixture.Key("Right", 0.2);                     // terrain mode
            // This is the height at the origin before raising, and holding y must lift it by more
            // than one unit.
            float ground = F.Run(() => World.Terrain.GetSmoothHeight(0, 0));
            GameFixture.Key("y", 1.0);                         // raise
            Assert.True(F.Run(() => World.Terrain.GetSmoothHeight(0, 0)) > ground + 1.0f);
            int twoAway = 126 + 128 * Terrain.TERRAINVWIDTH;   // the vertex 8 m west of the cursor
            // The vertex is set to magenta by hand, so any change proves the auto-paint reached
            // it.
            F.Run(() => World.Terrain.Colors[twoAway] = Color.Magenta);
            GameFixture.Key("w", 0.5);                         // auto-paint, over the half-pressed trigger's radius
            Assert.NotEqual(Color.Magenta, F.Run(() => World.Terrain.Colors[twoAway]));
            GameFixture.Key("Left", 0.2);

            F.ToScene(ScenarioManager.Scene.Game);
            // Place, undo, place, delete, undo leaves one extra gate, and back in flight that gate
            // shows up as one more in the gate list.
            Assert.Equal(gates + 1, F.Run(() => World.Gates.Gates.Count));
        }

        [Fact]
        public void TheUndoQueueIndexesFromItsFront()
        {
            // A capacity of 3 with four pushes drops the oldest value, 1. Index 0 then reads the
            // front, 2, and a write through the indexer changes what PeekFront returns.
            Deque<int> deque = new Deque<int>(3);
            for (int i = 1; i <= 4; i++)
            {
                deque.PushBack(i);
            }
            Assert.Equal(new[] { 2, 3, 4 }, new[] { deque[0], deque[1], deque[2] });
            deque[0] = 7;
            Assert.Equal(7, deque.PeekFront());
        }

        [Fact]
        public void TheBuilderAutosavesToTheStorageDevice()
        {
            F.ToScene(ScenarioManager.Scene.WorldBuilder);
            // The file is deleted first, so only the autosave triggered below can make it appear.
            string file = Path.Combine(F.DataHome, "ProjectB", "GameSaves", "savegame15.sav");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // The autosave needs a ready storage device, so this is checked before the timer is
            // wound forward.
            Assert.True(F.Run(() => F.Game.GameSaves.DeviceOK()));

            // five minutes have gone by in the builder
            F.Run(() =>
            {
                // Reflection reaches the private scene array and the builder's autosave timer.
                // Setting the timer to 300.5 puts it past five minutes, so the builder should save
                // on its own within the wait below.
                Scenario[] scenes = (Scenario[])typeof(ScenarioManager).GetField("m_scenes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(F.Game.Scenarios);
                WorldBuilder builder = (WorldBuilder)scenes[(int)ScenarioManager.Scene.WorldBuilder];
                typeof(WorldBuilder).GetField("m_timeSinceAutoSave", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(builder, 300.5f);
            });
            F.Wait(() => File.Exists(file), 20);
            // This waits until the game reports Started again before the file size is read.
            F.Wait(() => F.Game.GameSettings.Status == GameSettings.GameStatus.Started, 10);
            Assert.True(new FileInfo(file).Length > 4100);
        }
    }
}
