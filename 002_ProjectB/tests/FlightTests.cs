/*
 * Drives the running game through the shared GameFixture. Run executes a lambda on the game thread
 * between frames, Key and Xdotool send real X key events, and Wait polls a condition on that
 * thread until a timeout. Most tests first call ToScene or EnsureFlying so that a loaded world is
 * flying. The same game serves every test, so props placed, gates cleansed and the kite's position
 * carry over from one test to the next. Several tests add props to PropWorld, then save and
 * rebuild the world and expect to find them in Gates, Moorings or GuideTargets. A few tests build
 * objects such as KiteMooring or BoundingCylinder directly.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// Classes in the "Game" collection share one GameFixture instance, and xUnit does not run them
    /// in parallel with each other.
    /// </summary>
    [Collection("Game")]
    public class FlightTests
    {
        private readonly GameFixture F;
        public FlightTests(GameFixture fixture) { F = fixture; }

        // only inside code that runs on the game thread
        private World World { get { return F.Game.Scenarios.World; } }

        [Fact]
        public void TheLoadScreenTurnsReadyAndEnterStartsFlyingOverANewIsland()
        {
            F.EnsureFlying();
            // SawReadyBeforeStart is a fixture field set when EnsureFlying waited for the
            // Unconfirmed status before pressing Return, so it holds even when an earlier test did
            // the start.
            Assert.True(F.SawReadyBeforeStart);
            F.Run(() =>
            {
                Assert.Equal(new Vector2(800, 450), F.Game.ViewportSize);
                Assert.Equal(GameSettings.GameStatus.Started, F.Game.GameSettings.Status);
                Assert.Equal(ScenarioManager.Scene.Game, F.Game.Scenarios.CurrentScene);
                World world = F.Game.Scenarios.World;
                Assert.True(world.GameLoaded);
                // an island: high ground in the middle, sea floor at the edge
                Assert.True(world.Terrain.GetSmoothHeight(0, 0) > world.Terrain.GetSmoothHeight(500, 500));
            });
        }

        [Fact]
        public void TheKiteFliesUnderTheKeysAndTildeShowsTheFlyData()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            Vector3 before = F.Run(() => World.Kite.Entity.Spatial.Position);
            // The key is held for two seconds while the game keeps running frames; the kite only
            // has to move more than 0.5 units, in any direction.
            GameFixture.Key("e", 2.0);
            Vector3 after = F.Run(() => World.Kite.Entity.Spatial.Position);
            Assert.True((after - before).Length() > 0.5f, $"kite stayed at {before}");

            // each frame of flying adds its time to the time played, once
            F.Run(() =>
            {
                RunTime runTime = F.Game.RunTime;
                float played = World.MetricData.TimePlayed, flown = 0;
                // All five steps run inside one game-thread call, so no real frame runs between
                // them. flown sums whatever FrameTime RunTime reports, about 5/60 ≈ 0.083 s, and
                // TimePlayed must grow by that amount within 0.005 s; a frame counted twice would
                // exceed it.
                for (int i = 0; i < 5; i++)
                {
                    runTime.Update(1.0f / 60);
                    F.Game.Scenarios.Update(runTime);
                    flown += runTime.FrameTime;
                }
                Assert.True(Math.Abs(World.MetricData.TimePlayed - played - flown) < 0.005f, $"time played grew by {World.MetricData.TimePlayed - played} over {flown} s");
            });

            bool shown = F.Run(() => F.Game.Renderer.DebugDisplay);
            // The grave key toggles DebugDisplay. The first press must change it, and the second
            // must bring back the value read before, whichever that was.
            GameFixture.Key("grave", 0.5);
            Assert.NotEqual(shown, F.Run(() => F.Game.Renderer.DebugDisplay));
            GameFixture.Key("grave", 0.5);
            Assert.Equal(shown, F.Run(() => F.Game.Renderer.DebugDisplay));
        }

        [Fact]
        public void FlyingThroughAGateCleansesItAndTimeSlowsNearAnUncleanOne()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            Vector3 gatePosition = new Vector3(340, 440, 30);
            F.Run(() =>
            {
                World world = World;
                PropEntity gate = new PropEntity(new Handle<Prop>("prp_gate"), F.Game);
                gate.Spatial.Position = gatePosition;
                world.PropWorld.Add(gate);
                // The test relies on saving and then rebuilding to turn the new prop into an entry
                // of World.Gates, which is then found by its exact position.
                world.SaveWorldToData();
                world.RebuildWorldFromData(F.Game);
            });
            int index = F.Run(() => World.Gates.Gates.FindIndex(g => g.Position == gatePosition));
            Assert.True(index >= 0);

            // hold the kite just before the gate: the world slows down
            for (int i = 0; i < 10; i++)
            {
                // Each Run is its own frame. Over ten frames the kite is pinned 3 units short of
                // the gate along Y with zero velocity, and TimeScaleEnv is read only after that.
                F.Run(() => { World.Kite.Entity.Spatial.Position = gatePosition - new Vector3(0, 3, 0); World.Kite.Velocity = Vector3.Zero; });
            }
            Assert.True(F.Run(() => World.TimeScaleEnv) < 1.0f);

            // then through it
            for (int i = 0; i < 200 && !F.Run(() => World.Gates.Gates[index].Cleansed); i++)
            {
                // On each pass the kite sits 0.05 units before the gate moving +5 along Y, for at
                // most 200 frames. The loop condition reads Cleansed on the game thread every
                // time.
                F.Run(() => { World.Kite.Entity.Spatial.Position = gatePosition - new Vector3(0, 0.05f, 0); World.Kite.Velocity = new Vector3(0, 5, 0); });
            }
            Assert.True(F.Run(() => World.Gates.Gates[index].Cleansed));
            Assert.True(F.Run(() => World.Gates.CleansedCount) >= 1);
        }

        [Fact]
        public void BadgesAreEarnedWithAMessageOnTheRight()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            GameFixture.Key("e", 1.5);
            // Polls for up to 20 seconds until every trigger in TriggerList reports Earned. After
            // that, each entry in TriggerDates must be positive and FlyMeters must be above 1.
            F.Wait(() => World.Triggers.TriggerList.TrueForAll(t => t.Earned), 20);
            F.Run(() =>
            {
                World world = World;
                Assert.All(world.MetricData.TriggerDates, date => Assert.True(date > 0));
                Assert.True(world.MetricData.FlyMeters > 1.0f);
            });

            // earning Awakening again posts its ten-second message to the overlay on the right
            F.Run(() => World.Triggers.Reset());
            // Once the first trigger is earned again, two more frames pass before the overlay is
            // read. The newest message's Time must then exceed 9.0, which a freshly posted
            // ten-second message meets.
            F.Wait(() => World.Triggers.TriggerList[0].Earned, 10);
            F.Frames(2);
            Assert.True(F.Run(() => NewestMessageTime(F.Game.Scenarios.MessageOverlayRight)) > 9.0f);
        }

        [Fact]
        public void ClimbingPastTheCloudsEndsInCreditsAndANewWorld()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            for (int i = 0; i < 5; i++)
            {
                // The kite is set at height 330 on five successive frames. The test then allows up
                // to 40 seconds for it to come back below 50 units.
                F.Run(() => World.Kite.Entity.Spatial.Position = new Vector3(348, 444, 330));
            }
            F.Wait(() => World.Kite.Entity.Spatial.Position.Z < 50, 40);
            F.Run(() =>
            {
                Vector3 kite = World.Kite.Entity.Spatial.Position;
                // The kite must be back within 5 units of the same X and Y, and the scene must be
                // Game again.
                Assert.True(Math.Abs(kite.X - 348) < 5 && Math.Abs(kite.Y - 444) < 5, $"kite at {kite}");
                Assert.Equal(ScenarioManager.Scene.Game, F.Game.Scenarios.CurrentScene);
            });
        }

        /// <summary>
        /// Reads the private m_activeMessageList field by reflection, then the public Time field of
        /// each message, and returns the largest value, or 0 when the list is empty. If either
        /// field is renamed, GetField returns null and the call throws.
        /// </summary>
        private static float NewestMessageTime(MessageOverlay overlay)
        {
            float newest = 0;
            IList messages = (IList)typeof(MessageOverlay).GetField("m_activeMessageList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(overlay);
            foreach (object message in messages)
            {
                newest = Math.Max(newest, (float)message.GetType().GetField("Time").GetValue(message));
            }
            return newest;
        }

        /// <summary>
        /// Places the prop with its intensity, then saves and rebuilds the world so that the
        /// systems built from world data include it. Everything runs in one game-thread call.
        /// </summary>
        private void AddProp(string prop, Vector3 position, float intensity)
        {
            F.Run(() =>
            {
                PropEntity entity = new PropEntity(new Handle<Prop>(prop), F.Game);
                entity.Spatial.Position = position;
                entity.Intensity = intensity;
                World.PropWorld.Add(entity);
                World.SaveWorldToData();
                World.RebuildWorldFromData(F.Game);
            });
        }

        [Fact]
        public void HoldingGGrabsAMooringInRangeAndLettingGoReleasesIt()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            Vector3 kite = F.Run(() => World.Kite.Entity.Spatial.Position);
            AddProp("prp_mooring", kite + new Vector3(3, 0, 0), 1);
            Assert.Contains(F.Run(() => World.Moorings.Anchors), a => a.Position == kite + new Vector3(3, 0, 0));

            // keydown is sent without keyup, so g stays held while Anchored is polled. The kite
            // must let go within 10 seconds only after the keyup.
            GameFixture.Xdotool("keydown g");
            F.Wait(() => World.Kite.Anchored, 10);
            GameFixture.Xdotool("keyup g");
            F.Wait(() => !World.Kite.Anchored, 10);
        }

        [Fact]
        public void AMooringBeyondTheKiteOnTheLineFromItsAnchorIsTheIntersectingOne()
        {
            KiteMooring moorings = new KiteMooring();
            foreach (Vector3 position in new[] { Vector3.Zero, new Vector3(2, 0, 0), new Vector3(8, 0, 0) })
            {
                moorings.Anchors.Add(new KiteMooring.Anchor { Position = position, Up = Vector3.UnitZ });
            }
            int index;
            float distance;
            // On the line from anchor 0 at the origin through the kite at x = 5, anchor 1 at x = 2
            // lies between them and is passed over. Anchor 2 at x = 8 lies beyond the kite, and
            // its distance must be 8 − 5 = 3, checked to three decimals.
            Assert.True(moorings.GetIntersectingAnchor(0, new Vector3(5, 0, 0), out index, out distance));
            Assert.Equal(2, index);
            Assert.Equal(3.0f, distance, 3);
        }

        [Fact]
        public void BoundsOfPropsAndEntitiesHoldWhatTheyShould()
        {
            // a placed cylinder (offset at its centre, height as half height) holds points in its own frame
            BoundingCylinder cylinder = new BoundingCylinder(Vector3.Zero, 2, 1);
            Matrix placed = Matrix.CreateScale(2) * Matrix.CreateRotationZ(MathHelper.PiOver2) * Matrix.CreateTranslation(100, 50, 30);
            // The point is given in the cylinder's own frame and moved out by the same scale,
            // rotation and translation, so the bound must undo the placement. At z = 1.5 the point
            // is inside a half height of 2, at 2.5 it is outside, and its radial distance of about
            // 0.54 is within 1.
            Assert.True(cylinder.PointInBounds(placed, Vector3.Transform(new Vector3(0.5f, 0.2f, 1.5f), placed)));
            Assert.False(cylinder.PointInBounds(placed, Vector3.Transform(new Vector3(0.5f, 0.2f, 2.5f), placed)));
            Assert.False(cylinder.PointInBounds(Matrix.Identity, new Vector3(0, 0, -5)));

            F.Run(() =>
            {
                // a prop's bound follows its model's bone
                ModelBone bone = F.Game.Models.Get(new Handle<Model>("mdl_def")).Meshes[0].ParentBone;
                Matrix saved = bone.Transform;
                // The model is shared by the whole run, so its bone is raised 10 units only for
                // this check and restored in finally. Both a new prop and one switched with
                // UpdateProp must have a bound offset above 4.
                bone.Transform = Matrix.CreateTranslation(0, 0, 10);
                try
                {
                    PropEntity entity = new PropEntity(new Handle<Prop>("prp_gate"), F.Game);
                    Assert.True(entity.Bound.Offset.Z > 4, $"bound at {entity.Bound.Offset}");
                    entity.UpdateProp(new Handle<Prop>("prp_mooring"), F.Game);
                    Assert.True(entity.Bound.Offset.Z > 4, $"bound at {entity.Bound.Offset}");
                }
                finally
                {
                    bone.Transform = saved;
                }

                // entities take free slots, and a full pool says so
                GameEntities entities = new GameEntities(F.Game, 2);
                int first = entities.AddEntity(F.Game, new Handle<Prop>("prp_gate"), new Vector3(1, 0, 0), Vector3.Zero, Vector3.Zero);
                int second = entities.AddEntity(F.Game, new Handle<Prop>("prp_gate"), new Vector3(2, 0, 0), Vector3.Zero, Vector3.Zero);
                Assert.NotEqual(first, second);
                Assert.Equal(new Vector3(1, 0, 0), entities.Positions[first]);
                // The pool was made with two slots and both are taken, so a third AddEntity
                // returns -1 instead of a slot index.
                Assert.Equal(-1, entities.AddEntity(F.Game, new Handle<Prop>("prp_gate"), Vector3.Zero, Vector3.Zero, Vector3.Zero));
            });
        }

        [Fact]
        public void ClothsAtTheSameDepthCompareEqual()
        {
            F.Run(() =>
            {
                Spatial left = new Spatial(), right = new Spatial(), near = new Spatial();
                left.Position = new Vector3(-3, -5, 0);
                right.Position = new Vector3(3, -5, 0);
                near.Position = new Vector3(0, -2, 0);
                Cloth a = new Cloth(ClothType.Sail, new Handle<Material>("mat_def"), F.Game.Buffers) { ParentSpatial = left };
                Cloth b = new Cloth(ClothType.Sail, new Handle<Material>("mat_def"), F.Game.Buffers) { ParentSpatial = right };
                Cloth c = new Cloth(ClothType.Sail, new Handle<Material>("mat_def"), F.Game.Buffers) { ParentSpatial = near };
                ClothDistComparer comparer = new ClothDistComparer { WorldPosition = Vector3.Zero, WorldDirection = Vector3.UnitY };
                Assert.Equal(0, comparer.Compare(a, a));
                // a and b are mirrored at x = ±3, both 5 units along −Y, so they compare 0. c is
                // only 2 units along −Y and compares −1 against a, and the reverse order gives 1.
                Assert.Equal(0, comparer.Compare(a, b));
                Assert.Equal(-1, comparer.Compare(c, a));
                Assert.Equal(1, comparer.Compare(a, c));
                // Keeps the three Spatial objects reachable until the comparisons above have run.
                GC.KeepAlive(left);
                GC.KeepAlive(right);
                GC.KeepAlive(near);
            });
        }

        [Fact]
        public void APausedControllerWakesWhenThePauseRunsOut()
        {
            F.EnsureFlying();
            F.Run(() => F.Game.Controller.Pause(0.3f));
            // Read on the next frame, the controller must still be paused. The pause then has to
            // end on its own, with no input sent, within the 10 seconds Wait allows.
            Assert.True(F.Run(() => F.Game.Controller.Paused));
            F.Wait(() => !F.Game.Controller.Paused, 10);
        }

        [Fact]
        public void TheGuideBirdLeadsToTheNearestGateStrongerThanWhatIsCleansed()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            Vector3 kite = new Vector3(-200, -200, 40);
            Vector3 nearWeak = kite + new Vector3(10, 0, 0), farStrong = kite + new Vector3(0, 60, 0);
            AddProp("prp_gate", nearWeak, 1);
            AddProp("prp_gate", farStrong, 3);
            F.Run(() =>
            {
                GuideTargetSystem targets = World.GuideTargets;
                // With 1 as the second argument, the expected target is the gate of intensity 3,
                // 60 units away, rather than the nearer one of intensity 1. With 3, the expected
                // target is the nearer gate, 10 units away.
                Assert.Equal(farStrong, targets.GetBestTarget(kite, 1));
                Assert.Equal(nearWeak, targets.GetBestTarget(kite, 3));
                targets.Reset();
                // After Reset, a query with 0 is expected to return the kite's own position.
                Assert.Equal(kite, targets.GetBestTarget(kite, 0));
                // Reset emptied the targets of the shared world, so SetTargets rebuilds them from
                // PropWorld before the test ends, for the tests that follow in the same game.
                targets.SetTargets(F.Game, World.PropWorld);
            });
        }
    }
}
