/*
 * Integration tests against one shared running game. They cover content managers and their
 * fallbacks, asset set use counts, materials and shaders, mesh buffers filled on a worker,
 * particles and trails, and sound and window handling. All three classes belong to the "Game"
 * collection, so xUnit runs them one at a time against the same GameFixture. Most tests wait for
 * startup and then work inside F.Run, returning values to assert outside when the assertion needs
 * no game state.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Xunit;

namespace ProjectB.Tests
{
    [Collection("Game")]
    public class ContentAndRenderTests
    {
        private readonly GameFixture F;
        public ContentAndRenderTests(GameFixture fixture) { F = fixture; }

        [Fact]
        public void EveryDefaultAndEveryAssetListedLoadsThroughTheManagers()
        {
            // Every test repeats this wait, because xUnit sets no order among them and none can
            // rely on another having waited.
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            F.Run(() =>
            {
                GameManager game = F.Game;
                Assert.True(game.Textures.IsLoaded(new Handle<Texture2D>("tb_def")));
                Assert.True(game.Fonts.IsLoaded(new Handle<SpriteFont>("fnt_def")));
                Assert.True(game.Shaders.IsLoaded(new Handle<Effect>("fx_def")));
                Assert.True(game.Materials.IsLoaded(new Handle<Material>("mat_def")));
                Assert.True(game.Particles.IsLoaded(new Handle<ParticleType>("prt_def")));
                Assert.True(game.Polytrails.IsLoaded(new Handle<PolytrailType>("plt_def")));
                Assert.True(game.Props.IsLoaded(new Handle<Prop>("prp_def")));
                // The default model is checked by its geometry: the first part of its first mesh
                // must have 12 primitives.
                Assert.Equal(12, game.Models.Get(new Handle<Model>("mdl_def")).Meshes[0].MeshParts[0].PrimitiveCount);

                Assert.NotNull(game.Assets.Get(new Handle<AssetSet>("asset_def")));
                // Every prop listed in the default asset set must be loaded under its asset name.
                foreach (AssetData asset in game.Assets.Get(new Handle<AssetSet>("asset_def")).AssetList)
                {
                    Assert.True(game.Props.IsLoaded(new Handle<Prop>(asset.AssetName)), asset.AssetName);
                }
                Assert.Equal(Prop.PropUsage.Visible, game.Props.Get(new Handle<Prop>("prp_wind_shooter")).Type);

                // names that have no file fall back to the defaults
                Assert.Same(game.Textures.Get(new Handle<Texture2D>("tb_def")), game.Textures.Get(new Handle<Texture2D>("ui_go_aw_bg")));
                Assert.Same(game.Props.Get(new Handle<Prop>("prp_def")), game.Props.Get(new Handle<Prop>("prp_kite_happy")));
                Assert.Null(game.Particles.Get(new Handle<ParticleType>("")));
            });
        }

        [Fact]
        public void AnAssetSetReleasesWhatItLoadedAndLoadsItAgain()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            F.Run(() =>
            {
                AssetManager assets = F.Game.Assets;
                Handle<AssetSet> set = new Handle<AssetSet>("asset_def");
                Handle<Prop> gate = new Handle<Prop>("prp_gate");

                // a reload keeps one use of each asset, so one unload releases them with the set
                assets.Reload("asset_def");
                // Unloading the set must also release prp_gate, which the set brought in. Loading
                // the set again brings the prop back.
                assets.Unload(set);
                Assert.False(assets.IsLoaded(set));
                Assert.False(F.Game.Props.IsLoaded(gate));
                assets.Load("asset_def");
                Assert.True(F.Game.Props.IsLoaded(gate));

                // a set and a trail listed in another set are released with their last use
                foreach (string type in new[] { "assetset", "polytrail" })
                {
                    string name = type == "assetset" ? "asset_def" : "plt_def";
                    // For each type, AddLoad adds one use of the named item and DecrementUsage
                    // removes it again. For the asset set this leaves no uses, so it is not loaded
                    // afterwards.
                    assets.AddLoad(new AssetData { AssetName = name, AssetType = type });
                    assets.DecrementUsage(new DoubleHandle<AssetData>(name, type));
                }
                Assert.False(assets.IsLoaded(set));
                assets.Load("asset_def");
                Assert.True(F.Game.Props.IsLoaded(gate));

                // shaders come back after all were unloaded
                ShaderManager shaders = new ShaderManager(F.Game.Content);
                // This is a separate ShaderManager on the game's content. Unloading everything
                // before the load checks that a later Load still gives an effect that is not
                // disposed. The final Unload releases what this manager loaded.
                shaders.Unload();
                Handle<Effect> effect = shaders.Load("fx_def");
                Assert.True(shaders.IsLoaded(effect));
                Assert.False(shaders.Get(effect).Effect.IsDisposed);
                shaders.Unload();
            });
        }

        [Fact]
        public void MaterialDataBecomesAMaterialAndItsShaderSkipsParametersTheEffectLacks()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            F.Run(() =>
            {
                Material material = F.Game.Materials.Get(new Handle<Material>("mat_def"));
                Assert.Equal(new Handle<Effect>("fx_def").ID, material.Effect.ID);
                Assert.Equal(new Handle<Effect>("fx_def").ID, material.EffectLOD.ID);
                Assert.Equal(new Handle<Texture2D>("tb_def").ID, material.BaseMap.ID);
                Assert.Equal(new Handle<Texture2D>("tb_def").ID, material.ShaderMap4.ID);
                Assert.Equal(Vector4.One, material.Diffuse);
                // A name with no material returns the very same object as mat_def.
                Assert.Same(material, F.Game.Materials.Get(new Handle<Material>("mat_missing")));

                // parameters bind by name, whatever its case; the placeholder effect lacks most of them
                Shader shader = F.Game.Shaders.Get(material.Effect);
                // The handle is written in lower case, yet the value must land in the effect's
                // DiffuseColor parameter. It is read back as a Vector4, and only the first three
                // components are compared.
                shader.SetValue(new Handle<string>("diffusecolor"), new Vector3(0.25f, 0.5f, 0.75f));
                Vector4 diffuse = shader.Effect.Parameters["DiffuseColor"].GetValueVector4();
                Assert.Equal(new Vector3(0.25f, 0.5f, 0.75f), new Vector3(diffuse.X, diffuse.Y, diffuse.Z));
                // These four setters pass only if a parameter the effect lacks is skipped without
                // throwing.
                shader.World = Matrix.CreateTranslation(1, 2, 3);
                shader.BaseMap = F.Game.Textures.Get(material.BaseMap);
                shader.LightSet1 = new Vector4[3];
                shader.SetValue(new Handle<string>("SunDirection"), Vector3.UnitZ);
            });
        }

        [Fact]
        public void AMeshFilledOnAWorkerReachesItsVertexBufferWithoutDeadlock()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            Vector3[] expected = { new Vector3(1, 2, 3), new Vector3(4, 5, 6), new Vector3(7, 8, 9) };
            Vector3[] uploaded = F.Run(() =>
            {
                Mesh mesh = new Mesh(new Handle<Material>("mat_def"));
                // Both buffers hold three elements. The vertex buffer takes its declaration from a
                // buffer made by Buffers.CreatePositionBuffer, and FinalizeBinding runs before any
                // data is set.
                mesh.PositionBuffer = new VertexBuffer(F.Game.GraphicsDevice, F.Game.Buffers.CreatePositionBuffer(1).VertexDeclaration, 3, BufferUsage.None);
                mesh.IndexBuffer = new IndexBuffer(F.Game.GraphicsDevice, IndexElementSize.SixteenBits, 3, BufferUsage.None);
                mesh.FinalizeBinding();

                // as the geometry workers do: fill on the pool while this (main) thread waits, reuse the array after
                EventPool events = new EventPool();
                ManualResetEvent done;
                events.NextEventWait(out done);
                Vector3[] scratch = (Vector3[])expected.Clone();
                ThreadPool.QueueUserWorkItem(state =>
                {
                    mesh.Positions = scratch;
                    mesh.Indices = new ushort[] { 2, 1, 0 };
                    // The worker overwrites its array right after handing it to the mesh. Because
                    // the uploaded data is compared with the untouched expected values, the mesh
                    // must have taken the positions before this line.
                    scratch[0] = new Vector3(-1);
                    done.Set();
                });
                // The ten second bound turns a worker that blocks inside the setters into a failed
                // assertion rather than a hung test.
                Assert.True(done.WaitOne(TimeSpan.FromSeconds(10)), "the worker blocked on the GPU");
                events.Wait();

                // The mesh's buffers stay bound while their data is read back and are unbound
                // afterwards.
                F.Game.GraphicsDevice.SetVertexBuffers(mesh.Buffers);
                Vector3[] data = new Vector3[3];
                mesh.PositionBuffer.GetData(data);
                ushort[] indices = new ushort[3];
                mesh.IndexBuffer.GetData(indices);
                Assert.Equal(new ushort[] { 2, 1, 0 }, indices);
                F.Game.GraphicsDevice.SetVertexBuffers(null);
                return data;
            });
            Assert.Equal(expected, uploaded);
        }
    }

    [Collection("Game")]
    public class ParticleAndTrailTests
    {
        private readonly GameFixture F;
        public ParticleAndTrailTests(GameFixture fixture) { F = fixture; }

        [Fact]
        public void AnEmitterSpreadsItsParticlesOverItsEmissionRadius()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            F.Run(() =>
            {
                ParticleController particles = new ParticleController(F.Game);
                Vector3 origin = new Vector3(10, 20, 30);
                // One emitter sits at (10,20,30). The farthest live particle must lie between 0.1
                // and 0.6 from it, so the particles are neither all at the origin nor spread wider
                // than that.
                particles.CreateParticle(new Handle<ParticleType>("prt_def"), origin, Quaternion.Identity);
                float farthest = 0;
                for (int i = 0; i < particles.ParticleGroup.Alive.Length; i++)
                {
                    if (particles.ParticleGroup.Alive[i])
                    {
                        farthest = Math.Max(farthest, (particles.ParticleGroup.Positions[i] - origin).Length());
                    }
                }
                Assert.InRange(farthest, 0.1f, 0.6f);

                // fewer systems than fill the last group of the geometry workers
                particles.ParticleEntities.RemoveRange(50, particles.ParticleEntities.Count - 50);
                new ParticleGeometry(F.Game.Buffers).Update(F.Game.RunTime, new Camera(), particles);
            });
        }

        [Fact]
        public void AStillTrailGrowsAtItsReleaseRate()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            int nodes = F.Run(() =>
            {
                PolytrailController trails = new PolytrailController(F.Game);
                Spatial kite = new Spatial();
                kite.Position = new Vector3(5, 5, 20);
                trails.CreatePolytrail(new Handle<PolytrailType>("plt_def"), kite);
                RunTime runTime = new RunTime();
                // Ten updates of 0.1 s make one second with a parent that never moves. The trail
                // must still gain more than five nodes.
                runTime.FrameTime = 0.1f;
                for (int i = 0; i < 10; i++)
                {
                    trails.Update(runTime, null);
                }
                // Keeps the kite spatial reachable until the updates are done.
                GC.KeepAlive(kite);
                return trails.PolytrailEntities[0].NodeCount;
            });
            Assert.True(nodes > 5, $"{nodes} nodes");
        }

        [Fact]
        public void AFastTrailKeepsItsNodesInOrderAndAnEndedOneFreesItsSlot()
        {
            F.Wait(() => F.Game.GameSettings.Status != GameSettings.GameStatus.InitializingApplication, 600);
            F.Run(() =>
            {
                PolytrailController trails = new PolytrailController(F.Game);
                Handle<PolytrailType> type = new Handle<PolytrailType>("plt_def");
                RunTime runTime = new RunTime();
                runTime.FrameTime = 0.05f;

                // the parent moves a metre a step: several nodes a step, each next to the one before
                Spatial kite = new Spatial();
                kite.Position = new Vector3(100, 0, 20);
                trails.CreatePolytrail(type, kite);
                for (int i = 0; i < 5; i++)
                {
                    // The kite moves 1 m per 0.05 s step. The check below covers each pair from
                    // the second node to the last and needs every pair under 0.5 m apart, so each
                    // step must fill its metre with more than one node.
                    kite.Position += Vector3.UnitX;
                    trails.Update(runTime, null);
                }
                PolytrailEntity trail = trails.PolytrailEntities[0];
                Vector3[] positions = trails.PolytrailGroup.Positions;
                for (int n = trail.StartIndex + 1; n < trail.StartIndex + trail.NodeCount - 1; n++)
                {
                    Assert.True(Vector3.Distance(positions[n], positions[n + 1]) < 0.5f, $"nodes {n} and {n + 1}: {positions[n]} {positions[n + 1]}");
                }

                // a trail whose life is over ends once its nodes have faded, which frees its slot
                trails.CreatePolytrail(type, new Vector3(5, 5, 20), Quaternion.Identity);
                PolytrailEntity ending = trails.PolytrailEntities[1];
                ending.LifeTime = 0.1f;
                // With a life of 0.1 s, the loop runs at most 150 steps of 0.05 s, which is 7.5 s,
                // and stops as soon as the trail turns inactive.
                for (int i = 0; i < 150 && ending.Active; i++)
                {
                    trails.Update(runTime, null);
                }
                Assert.False(ending.Active);
                GC.KeepAlive(kite);
            });
        }
    }

    [Collection("Game")]
    public class SoundAndWindowTests
    {
        private readonly GameFixture F;
        public SoundAndWindowTests(GameFixture fixture) { F = fixture; }

        [Fact]
        public void FlightPlaysItsCuesAndTheCategoriesFollowTheSettings()
        {
            // Starting in the world builder means the request below switches to the game scene and
            // runs its start. The run time is fetched in its own F.Run and passed in.
            F.ToScene(ScenarioManager.Scene.WorldBuilder);
            RunTime runTime = F.Run(() => F.Game.RunTime);
            F.Run(() =>
            {
                F.Game.Scenarios.RequestScene(ScenarioManager.Scene.Game, runTime);
                foreach (string cue in new[] { "snd_music", "snd_ambient_breeze", "snd_wind" })
                {
                    // FindCue must return a non-negative index for each of these cues.
                    Assert.True(F.Game.Sounds.FindCue(new Handle<string>(cue)) >= 0, cue);
                }
                F.Game.GameSettings.MusicVolume = 0.2f;
                F.Game.GameSettings.SoundVolume = 0.7f;
            });
            // The new volumes are read back from the sound manager only after two frames have run.
            // The next lines then set 0.5 and 1.0.
            F.Frames(2);
            F.Run(() =>
            {
                Assert.Equal(0.2f, F.Game.Sounds.VolumeMusic);
                Assert.Equal(0.7f, F.Game.Sounds.VolumeEffects);
                F.Game.GameSettings.MusicVolume = 0.5f;
                F.Game.GameSettings.SoundVolume = 1.0f;

                // a cue of the placeholder bank plays and stops
                CueHandle handle = new CueHandle();
                F.Game.Sounds.PlaySound(new Handle<string>("snd_gate_clean"), 0, false, ref handle);
                Assert.True(handle.Cue.Cue.IsPlaying);
                Cue cue = handle.Cue.Cue;
                // Stopping through the handle's cue data must stop the cue and clear handle.Cue.
                F.Game.Sounds.StopSound(handle.Cue);
                Assert.True(cue.IsStopped);
                Assert.Null(handle.Cue);

                // a sound at a place fades out by moving away from the listener
                SoundManager sounds = F.Game.Sounds;
                CueData placed = sounds.PlaySound(F.Game.Strings.Add("snd_gate_clean"), 0, false, true, null, new Vector3(10, 0, 0));
                placed.FadeRate = 1.0f;
                RunTime fadeTime = new RunTime();
                fadeTime.FrameTime = 0.1f;
                // A new Camera sits at the origin, as CameraTests checks. Two updates of 0.1 s at
                // rate 1 must therefore push the emitter from x=10 further away.
                sounds.UpdatePositional(fadeTime, new Camera());
                sounds.UpdatePositional(fadeTime, new Camera());
                Assert.True(placed.Emitter.Position.X > 10, $"emitter at {placed.Emitter.Position}");
                sounds.StopSound(placed);
            });
        }

        [Fact]
        public void AltEnterTogglesFullScreenAndResizingKeepsTheView()
        {
            F.ToScene(ScenarioManager.Scene.Game);
            bool windowed = F.Run(() => F.Game.GraphicsDeviceManager.IsFullScreen);
            Assert.False(windowed);
            // Alt+Return is sent through xdotool with Return held for 0.5. Three frames later the
            // game must be full screen, and the same keys switch it back.
            GameFixture.Xdotool("keydown Alt_L");
            GameFixture.Key("Return", 0.5);
            GameFixture.Xdotool("keyup Alt_L");
            F.Frames(3);
            Assert.True(F.Run(() => F.Game.GraphicsDeviceManager.IsFullScreen));
            GameFixture.Xdotool("keydown Alt_L");
            GameFixture.Key("Return", 0.5);
            GameFixture.Xdotool("keyup Alt_L");
            F.Frames(3);
            Assert.False(F.Run(() => F.Game.GraphicsDeviceManager.IsFullScreen));

            // A resize to 640 by 360 must reach StandardViewport, and the game must still be
            // Started five frames later. The window then goes back to 800 by 450.
            GameFixture.Xdotool("search --name . windowsize 640 360");
            F.Wait(() => F.Game.StandardViewport.Width == 640 && F.Game.StandardViewport.Height == 360, 10);
            F.Frames(5);
            Assert.Equal(GameSettings.GameStatus.Started, F.Run(() => F.Game.GameSettings.Status));
            GameFixture.Xdotool("search --name . windowsize 800 450");
            F.Wait(() => F.Game.StandardViewport.Width == 800, 10);
        }
    }
}
