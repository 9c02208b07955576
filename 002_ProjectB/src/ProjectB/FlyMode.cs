/*
 * Runs the flying game mode. Each frame, Update advances the kite, the bird, the gates, wind,
 * particles, sound and the chase camera. Draw then renders shadow, G-buffer, water-reflection and
 * main passes from the cameras that Update has placed. Shared game state lives in the World
 * object, while this class keeps its own smoothing state in fields that carry from frame to frame:
 * time scale, camera offsets, zoom, FOV and water drift. Update must run before Draw in a frame,
 * because Draw reads the cameras, taint, power-up and vignette values that Update sets.
 * SwitchModeStart starts the looping sounds and registers cue names; SwitchModeEnd stops every
 * sound and saves the world.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    /// <summary>
    /// Scenario for flight. The constructor builds every prop, camera, sprite and sound slot up
    /// front, so Update and Draw only move, tint and draw them.
    /// </summary>
    public class FlyMode : Scenario
    {
        /// <summary>
        /// Camera mode read by Update. The constructor starts in ThirdPerson, and ButtonSwitchView
        /// returns Guided or FirstPerson to ThirdPerson.
        /// </summary>
        private enum PlayMode
        {
            Guided,
            FirstPerson,
            ThirdPerson,
            AutoCam
        }

        /// <summary>
        /// Sun position. The light, both sun sprites (placed at 0.95 and 0.94 of this vector) and
        /// the renderer's sun direction in Update are all derived from it.
        /// </summary>
        readonly Vector3 LightPos = new Vector3(0.0f, 500.0f, 500.0f);
        private const float SunScale1 = 250.0f;
        private const float SunScale2 = 625.0f;
        private World m_world;
        private PlayMode m_playMode;

        private Light m_sun;
        private Color m_skyColor; 
        private Vector3 m_fogColor;
        private PropEntity m_skyBox;
        private Quaternion m_skyBoxRotation;
        private Camera m_skyBoxCamera;
        private PropEntity m_skySun;
        private PropEntity m_skySun2;
        /// <summary>
        /// Time scale eased toward World.TimeScaleEnv each frame. It is reset to 0.01 on entering
        /// the mode, so the simulation starts nearly frozen and eases up.
        /// </summary>
        private float m_smoothTimeScale;

        // First/Third Person
        private Camera m_camera;
        private Vector3 m_lastSuggestedDir;
        private Quaternion m_cameraLastRotation;
        private float m_lastFov;

        private Vector3 m_lastCamPos;
        /// <summary>
        /// Offset from focus to camera from the previous frame. SuggestedLookDirection blends the
        /// new offset's length and direction from this value, so it must persist between calls.
        /// </summary>
        private Vector3 m_lastCamDirToPos;
        private Vector3 m_lastCamFocus;
        private Vector3 m_lastFocusPos;
        private Vector3 m_lastFocusOffsetPos;
        /// <summary>
        /// Starts at 0, so the first SuggestedLookDirection call sees a type change and resets
        /// m_timeSinceCamChange.
        /// </summary>
        private int m_lastCamType;
        private float m_lastFocusOffset;
        private float m_timeSinceCamChange;
        /// <summary>
        /// Follow distance runs from MinZoom at rest to MaxZoom at full velocity percent, with 3
        /// more added while anchored.
        /// </summary>
        private const float MinZoom = 1.0f;
        private const float MaxZoom = 3.0f;
        /// <summary>
        /// The camera is kept at least this far above terrain, and never below 11, which is the
        /// water level 10 plus this value.
        /// </summary>
        private const float MinCameraHeight = 1.0f;
        /// <summary>
        /// FOV bounds in degrees, blended by the FOV intensity that SuggestedLookDirection returns.
        /// </summary>
        private const float MINFOV = 50.0f;
        private const float MAXFOV = 90.0f;

        // Cameras for water
        private Quaternion m_lastKiteRot;
        /// <summary>
        /// Last camera-to-focus direction of the chase camera.
        /// </summary>
        private Vector3 m_lastCamDir;
        /// <summary>
        /// Mirror of the main camera about the water plane at Z 10, used for the reflection pass in
        /// Draw.
        /// </summary>
        private Camera m_cameraReflection;
        private Camera m_skyBoxCameraReflection;

        // Water
        private PropEntity m_water;
        /// <summary>
        /// Accumulated water drift. After snapping, the water plane's X and Y plus this value are
        /// kept a multiple of 100.
        /// </summary>
        private Vector2 m_waterMovement;
        /// <summary>
        /// Smoothed wind velocity that drives the water drift and is passed to the cloth.
        /// </summary>
        private Vector3 m_waterMovementVelocity;

        // InfiniteCloud
        private PropEntity m_cloudLayer;
        private PropEntity m_cloudLayerMid;
        private PropEntity m_cloudLayerUnder;
        private PropEntity m_waterSkyBox;

        private const Button ButtonZoomSmoothStick = Button.StickL;
        private const Button ButtonZoomClickStick = Button.StickR;
        private const float FREELOOKMINTILT = 0.017453292f;
        private const float FREELOOKMAXTILT = 3.1241393f;
        private const float FIRSTPERSONMINTILT = 1.2217305f;
        private const float FIRSTPERSONMAXTILT = 2.6179938f;
        private const float THIRDPERSONMINTILT = (float)Math.PI / 18f;
        private const float THIRDPERSONMAXTILT = (float)Math.PI - THIRDPERSONMINTILT;
        private const float FIRSTPERSONMINPAN = (float)Math.PI * -0.25f;
        private const float FIRSTPERSONMAXPAN = (float)Math.PI * 0.25f;
        private Vector3 m_mapPosition;
        /// <summary>
        /// Current follow distance. SuggestedLookDirection eases it toward a speed-based target
        /// every third-person frame, so manual zoom steps are eased back out.
        /// </summary>
        private float m_zoom;
        private float m_panAngle;
        private float m_tiltAngle;
        private Quaternion m_pan;
        private Quaternion m_tilt;
        /// <summary>
        /// Seconds since the right stick last moved past the dead zone; it sets how fast pan and
        /// tilt return to centre.
        /// </summary>
        private float m_timeSinceLook;
        /// <summary>
        /// Free-look move speed per axis, grown by stick deflection to the fourth power.
        /// </summary>
        private Vector2 m_mapMoveAccel;

        public KiteController KiteController;

        private ScreenText m_textFlyData;
        private bool m_textFlyDataOn;
        private const Button ButtonSwitchView = Button.PadU;

        private ScreenSprite m_vignette;
        /// <summary>
        /// Vignette visibility from Update. Draw pushes the vignette and the credits only while
        /// this is below 0.99.
        /// </summary>
        private float m_vignetteScale;

        private PropEntity m_tempString;
        private PropEntity m_tempStringInRange;

        private Spatial m_kiteParticleEnvSpatial;
        private float m_kiteParticleUpdateTime;
        private Spatial m_birdParticleEnvSpatial;
        private float m_birdParticleUpdateTime;

        /// <summary>
        /// Recomputed every frame as 1 minus the normalized distance to a nearby uncleansed gate,
        /// otherwise 0. Draw turns it into desaturation and a tint shift.
        /// </summary>
        private float m_taintScale;
        /// <summary>
        /// Set to 1 when a gate is cleansed and decays by 0.25 per second, so the boost look lasts
        /// about 4 seconds.
        /// </summary>
        private float m_powerupScale;

        private static readonly string SndRunSplashStr = "snd_splash_run";
        /// <summary>
        /// Handles wrap the cue names, which are added to Game.Strings in SwitchModeStart.
        /// </summary>
        private static readonly Handle<string> SndRunSplash = new Handle<string>(SndRunSplashStr);
        private static readonly string SndRunGroundStr = "snd_quick_wind";
        private static readonly Handle<string> SndRunGround = new Handle<string>(SndRunGroundStr);
        /// <summary>
        /// Separate cue slots for kite and bird, so their splash and ground sounds start and stop
        /// independently.
        /// </summary>
        private CueHandle m_sndRunSplash;
        private CueHandle m_sndRunGround;
        private CueHandle m_sndRunSplashBird;
        private CueHandle m_sndRunGroundBird;

        private Handle<ParticleType> CloudPrt = new Handle<ParticleType>("prt_cloud");
        /// <summary>
        /// Seconds of real time between cloud and fog spawns at the kite.
        /// </summary>
        private const float CloudRefreshTime = 70.0f;
        private Handle<ParticleType> FogPrt = new Handle<ParticleType>("prt_fog");
        private float m_cloudUpdate;

        private static readonly string BGMusic = "snd_music";

        private static readonly string SndUncleanStr = "snd_gate_unclean";
        private static readonly Handle<string> SndUnclean = new Handle<string>(SndUncleanStr);
        /// <summary>
        /// Moved to the nearest gate so the unclean loop is heard from there.
        /// </summary>
        private Spatial m_sndUncleanSpatial;
        private CueHandle m_sndUnclean;

        private CueHandle m_sndWind;
        /// <summary>
        /// Placed just ahead of the camera each frame; carries the looping wind cue.
        /// </summary>
        private Spatial m_spatialWind;

        private static readonly string SndCleanStr = "snd_gate_clean";
        private static readonly Handle<string> SndClean = new Handle<string>(SndCleanStr);

        /// <summary>
        /// Two points behind the kite that the tail polytrails follow.
        /// </summary>
        private Spatial m_kiteTailSpatialL;
        private Spatial m_kiteTailSpatialR;

        // Finishing the game
        private bool m_finishedGame;
        /// <summary>
        /// Seconds since the kite passed Z 325. The credits fade in from 7.5 s, and a new world is
        /// made at 15 s.
        /// </summary>
        private float m_timeSinceFinishedGame;
        private ScreenText m_credits1;
        private ScreenText m_credits2;

        public FlyMode(GameManager game, World world)
            : base(game)
        {
            m_world = world;
            // Builds terrain meshes from the terrain data before anything is drawn.
            m_world.TerrainGeometry.Update(m_world.Terrain);

            m_playMode = PlayMode.ThirdPerson;

            // The light's second argument is twice the squared distance to the sun.
            m_sun = new Light(LightPos, 2.0f * LightPos.LengthSquared());
            m_sun.Hue = new Color(1.0f, 1.0f, 0.8f);
            m_skyColor = new Color(0.9f, 0.9f, 1.0f, 0.8f);
            m_fogColor = new Vector3(0.5f, 0.7f, 1.0f);

            m_skyBox = new PropEntity(new Handle<Prop>("prp_skyday"), game);
            // Small rotation about Z that Update applies each frame, blended by frame time, so the
            // sky slowly turns.
            m_skyBoxRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 0.06f);
            m_skyBox.Spatial.Scale = new Vector3(100f, 100f, 10f);
            m_skyBox.Spatial.Position = new Vector3(0, 0, -500);

            float farPlane = 11000;
            m_skyBoxCamera = new Camera();
            m_skyBoxCamera.Far = farPlane;

            m_skySun = new PropEntity(new Handle<Prop>("prp_skysun"), game);
            m_skySun2 = new PropEntity(new Handle<Prop>("prp_skysun"), game);
            // Final skybox placement: uniform scale 100, 5000 units below the origin. Update keeps
            // its X and Y on the camera.
            m_skyBox.Spatial.Scale = new Vector3(100f);
            m_skyBox.Spatial.Position = new Vector3(0, 0, -5000);
            m_skySun.Spatial.Scale = new Vector3(SunScale1);
            // Both sun sprites sit just inside the light position, the second slightly nearer, and
            // are drawn with the sky camera.
            m_skySun.Spatial.Position = LightPos * 0.95f;
            m_skySun2.Spatial.Scale = new Vector3(SunScale1);
            m_skySun2.Spatial.Position = LightPos * 0.94f;
            m_skySun2.Tint = new Vector4(1, 1, 1, 0.8f);
            
            m_smoothTimeScale = 0.01f;
            Vector3 dirToSun = m_skySun.Spatial.Position;
            dirToSun.Normalize();
            // Builds a rotation from the origin-to-sun direction and then adds a quarter turn
            // about X. Update repeats this each frame using the sky camera's position.
            Quaternion firstRot = MathUtil.CreateRotation(ref dirToSun, Vector3.UnitZ);
            Quaternion sunRot = Quaternion.Multiply(firstRot, Quaternion.CreateFromAxisAngle(Vector3.UnitX, (float)(Math.PI / 2.0)));
            m_skySun.Spatial.Rotation = sunRot;
            m_skySun2.Spatial.Rotation = sunRot;

            m_camera = new Camera();
            m_camera.Position = new Vector3(30.0f, 10.0f, 30.0f);
            m_lastCamPos = new Vector3();
            // Far plane 1250; DrawScene fogs world layers at this distance and alpha layers at
            // half of it.
            m_camera.Far = 1250;
            m_cameraLastRotation = Quaternion.Identity;
            m_lastSuggestedDir = new Vector3();
            m_lastFov = MINFOV;
            m_lastCamType = 0;
            m_timeSinceCamChange = 0.0f;
            m_lastFocusOffset = 0.0f;
            m_lastCamFocus = new Vector3();
            m_lastFocusPos = new Vector3();
            m_lastFocusOffsetPos = new Vector3();
            m_lastCamDirToPos = new Vector3();

            //Cameras made for the water
            m_lastCamDir = new Vector3();
            m_lastKiteRot = Quaternion.Identity;
            m_cameraReflection = new Camera();

            m_skyBoxCameraReflection = new Camera();
            m_skyBoxCameraReflection.Far = farPlane;

            // Water
            m_water = new PropEntity(new Handle<Prop>("prp_water"), game);
            // Water plane at Z 10. The same height is the floor for splash checks and the mirror
            // plane for the reflection cameras.
            m_water.Spatial.Scale = new Vector3(4000.0f, 4000.0f, 1.0f);
            m_water.Spatial.Position = new Vector3(0.0f, 0.0f, 10.0f);

            // Final skybox layer
            m_waterSkyBox = new PropEntity(new Handle<Prop>("prp_water"), game);
            m_waterSkyBox.Spatial.Scale = new Vector3(15000.0f, 15000.0f, 1.0f);
            m_waterSkyBox.Spatial.Position = new Vector3(0.0f, 0.0f, -100f);

            m_waterMovement = new Vector2();
            m_waterMovementVelocity = new Vector3();

            // Terrain Clouds
            m_cloudLayer = new PropEntity(new Handle<Prop>("prp_cloud_layer"), game);
            // Cloud layers sit at heights 250, 50 and -15. Draw retints the lowest one with the
            // fog colour.
            m_cloudLayer.Spatial.Scale = new Vector3(4000.0f, 4000.0f, 1.0f);
            m_cloudLayer.Spatial.Position = new Vector3(0.0f, 0.0f, 250.0f);

            m_cloudLayerMid = new PropEntity(new Handle<Prop>("prp_cloud_layer"), game);
            m_cloudLayerMid.Spatial.Scale = new Vector3(4000.0f, 4000.0f, 1.0f);
            m_cloudLayerMid.Spatial.Position = new Vector3(0.0f, 0.0f, 50.0f);
            m_cloudLayerMid.Tint = new Vector4(1, 1, 1, 0.1f);
            
            m_cloudLayerUnder = new PropEntity(new Handle<Prop>("prp_cloud_layer"), game);
            m_cloudLayerUnder.Spatial.Scale = new Vector3(4000.0f, 4000.0f, 1.0f);
            m_cloudLayerUnder.Spatial.Position = new Vector3(0.0f, 0.0f, -15.0f);

            m_mapPosition = new Vector3(0.0f);
            m_zoom = 0.5f;
            // Free look starts facing -Y: pan pi and tilt pi/2 give the look direction (0, -1, 0).
            m_panAngle = (float)Math.PI;
            m_tiltAngle = (float)Math.PI / 2;
            m_pan = Quaternion.Identity;
            m_tilt = Quaternion.Identity;
            m_timeSinceLook = 0.0f;
            m_mapMoveAccel = new Vector2(0.0f);

            KiteController = new KiteController();

            // Debug text box, toggled by the Back button.
            m_textFlyData = new ScreenText(new Handle<SpriteFont>(), new Vector2(0.1f, 0.5f), new Vector2(0.5f, 0.4f));
            m_textFlyDataOn = false;

            // White sprite centred on screen; Update tints and scales it to act as the vignette.
            m_vignette = new ScreenSprite(new Handle<Texture2D>("ui_blankwhite"), new Vector2(0.5f));
            m_vignette.Origin = new Vector2(0.5f);
            m_vignetteScale = 1.0f;

            m_tempString = new PropEntity(new Handle<Prop>("prp_string_temp"), game);
            m_tempStringInRange = new PropEntity(new Handle<Prop>("prp_string_temp"), game);

            // Spatials where the kite's and bird's ground-kick particles and sounds are placed.
            m_kiteParticleEnvSpatial = new Spatial();
            m_kiteParticleUpdateTime = 0.0f;

            m_birdParticleEnvSpatial = new Spatial();
            m_birdParticleUpdateTime = 0.0f;

            m_taintScale = 0.0f;
            m_powerupScale = 0.0f;

            m_sndRunSplash = new CueHandle();
            m_sndRunSplashBird = new CueHandle();
            m_sndRunGround = new CueHandle();
            m_sndRunGroundBird = new CueHandle();

            m_cloudUpdate = 0.0f;

            m_sndUncleanSpatial = new Spatial();
            m_sndUnclean = new CueHandle();

            m_spatialWind = new Spatial();
            m_sndWind = new CueHandle();
            
            m_kiteTailSpatialL = new Spatial();
            m_kiteTailSpatialR = new Spatial();
            // Both tail points start at the kite's position before their polytrails are created;
            // Update moves them each frame.
            m_kiteTailSpatialL.Position = m_world.Kite.Entity.Spatial.Position;
            m_kiteTailSpatialR.Position = m_world.Kite.Entity.Spatial.Position;
            m_world.Polytrails.CreatePolytrail(new Handle<PolytrailType>("plt_kite_tail"), m_kiteTailSpatialL);
            m_world.Polytrails.CreatePolytrail(new Handle<PolytrailType>("plt_kite_tail"), m_kiteTailSpatialR);

            RunTime rt = game.RunTime;
            // Steps the cloth 20 times at 0.1 s each, about two seconds of simulation, before the
            // first frame.
            rt.FrameTime = 0.1f;
            for (int i = 0; i < 20; ++i)
            {
                game.Scenarios.World.Cloth.Update(rt, game.Scenarios.World.WorldCamera.Spatial, Vector3.Zero, 0.5f);
            }

            m_finishedGame = false;
            m_timeSinceFinishedGame = 0.0f;

            Vector2 pos1 = new Vector2(0.2f, 0.2f);
            Vector2 size1 = new Vector2(0.6f, 0.03f);
            Vector2 pos2 = new Vector2(0.2f, 0.8f);
            Vector2 size2 = new Vector2(0.6f, 0.1f);
            Handle<SpriteFont> font = new Handle<SpriteFont>("fnt_def");

            m_credits1 = new ScreenText(font, pos1, size1);
            // The credit blocks stay culled until the ending sequence in Update reveals them.
            m_credits1.Text.Capacity = 1000;
            m_credits1.Text.Append("@dalrevan | http://dalrevan.com");
            
            m_credits2 = new ScreenText(font, pos2, size2);
            m_credits2.Text.Capacity = 1000;
            m_credits2.Text.AppendLine("temp sounds remixed from:");
            m_credits2.Text.AppendLine("ripples - alex rivers");
            m_credits2.Text.AppendLine("jamesportwindchimes - windwalker");
            m_credits2.Text.Append("medium wind - breezefinder");
        }

        public override void SwitchModeStart(RunTime runTime)
        {
            // Restarts the time-scale ease from near zero each time the mode is entered.
            m_smoothTimeScale = 0.01f;
            Game.Sounds.PlaySound("snd_ambient_breeze");
            String baseString = "snd_wind";
            // The wind cue name is registered, then played by handle as a loop stored in
            // m_sndWind, whose Fade Update drives.
            Game.Strings.Add(baseString);
            Game.Sounds.PlaySound(new Handle<string>(baseString), 1000, false, m_spatialWind, ref m_sndWind);
            Game.Sounds.PlaySound(BGMusic);

            // Registers the names used by the handle-based cues played later in Update.
            Game.Strings.Add(SndRunSplashStr);
            Game.Strings.Add(SndRunGroundStr);
            Game.Strings.Add(SndUncleanStr);
            Game.Strings.Add(SndCleanStr);
            // Primes the cloud timer. Update spawns only once the counter exceeds
            // CloudRefreshTime, so the first spawn comes on the second Update after entry.
            m_cloudUpdate = CloudRefreshTime;

            KiteController.AddClothFaces(Game);
        }

        public override void SwitchModeEnd(RunTime runTime)
        {
            // Stops every cue, including the looping wind and music, before saving the world
            // state.
            Game.Sounds.StopAll();

            m_world.SaveWorldToData();
        }

        /// <summary>
        /// Spawns dirt or water kick particles and a matching sound below an entity that is within
        /// 2 units of the surface, where the surface is terrain height clamped to at least 10, the
        /// water level. Update calls it once for the kite and once for the bird, each with its own
        /// timer, spatial and cue slots passed by ref. If the entity is higher up or too slow, both
        /// cues are stopped with a 2.0 fade.
        /// </summary>
        private static void UpdateMovementEnvironmentParticles(ParticleController particles, SoundManager sound, Spatial entitySpatial, Vector3 velocity, Spatial particleSpatial, bool forceSpeed, Terrain terrain, float frameTime, ref float updateTime, ref CueHandle soundWaterCue, ref CueHandle soundGroundCue)
        {
            // The timer accumulates scaled frame time, so emissions slow down during slow motion.
            updateTime += frameTime;

            Vector3 entityPos = entitySpatial.Position;
            float terrainHeight = terrain.GetSmoothHeight(entityPos);

            // Heights below 10 count as the water surface.
            if (terrainHeight < 10.0f)
            {
                terrainHeight = 10.0f;
            }
            float diff = entityPos.Z - terrainHeight;

            float speed = velocity.Length();
            if (diff < 2)
            {
                // forceSpeed lets a slow entity still kick up particles. The kite passes its
                // flapping state; the bird always passes true.
                if (speed > 1 || forceSpeed)
                {
                    Vector3 moveDir = velocity;
                    MathUtil.Normalize(ref moveDir);
                    // Steps back along the motion by the height gap and samples the ground there.
                    entityPos = entitySpatial.Position - moveDir * diff;
                    terrainHeight = terrain.GetSmoothHeight(entityPos);

                    bool onWater = false;
                    if (terrainHeight < 10.0f)
                    {
                        onWater = true;
                        terrainHeight = 10.0f;
                    }

                    Vector3 jumpyLanding = entityPos;
                    jumpyLanding.Z = terrainHeight;
                    particleSpatial.Position = jumpyLanding;
                    particleSpatial.Rotation = Quaternion.Identity;

                    // Emits at most once every 0.2 s.
                    if (updateTime > 0.2f)
                    {
                        diff = entityPos.Z - terrainHeight;
                        if (diff < 0)
                        {
                            diff = 0;
                        }
                        if (speed > 10)
                        {
                            speed = 10;
                        }

                        // Strength fades with height and grows with speed. At diff 1 and speed 5,
                        // alpha is 0.5 and the scale is 0.5³ × 0.5 = 0.0625; at ground level with
                        // speed clamped to 10, it is 1.
                        float alpha = (1.0f - diff * 0.5f);
                        float heightSpeedScale = alpha * alpha * alpha * (speed * 0.1f);
                        updateTime = 0.0f;

                        if (onWater)
                        {
                            particles.CreateParticle(new Handle<ParticleType>("prt_waterkick"), particleSpatial, 1.0f, new Vector4(1, 1, 1, heightSpeedScale));

                            // Starts the splash cue only if it is missing or stopped, and then
                            // fades out the ground cue with a 2.0 fade.
                            if (soundWaterCue.Cue == null || soundWaterCue.Cue.Cue.IsStopped)
                            {
                                sound.PlaySound(SndRunSplash, 1000, false, particleSpatial, ref soundWaterCue);
                                sound.StopSound(soundGroundCue.Cue, 2.0f);
                            }
                        }
                        else
                        {
                            particles.CreateParticle(new Handle<ParticleType>("prt_dirtkick"), particleSpatial, 1.0f, new Vector4(1, 1, 1, heightSpeedScale));

                            // Mirror of the water case: starts the ground cue if needed and fades
                            // out the splash cue.
                            if (soundGroundCue.Cue == null || soundGroundCue.Cue.Cue.IsStopped)
                            {
                                sound.PlaySound(SndRunGround, 1000, false, particleSpatial, ref soundGroundCue);
                                sound.StopSound(soundWaterCue.Cue, 2.0f);
                            }
                        }
                    }
                    // Returns while the entity is near the ground and moving, so the cues keep
                    // playing between emissions.
                    return;
                }
            }

            sound.StopSound(soundWaterCue.Cue, 2.0f);
            sound.StopSound(soundGroundCue.Cue, 2.0f);
        }

        /// <summary>
        /// Per-frame order: time scale and vignette, cinematics and triggers, kite and ground
        /// effects, gates and slow motion, camera, sky, water, tail, sound and particles, then
        /// anchor strings and the ending sequence.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            float dt = runTime.FrameTime;

            // scaledRunTime carries the frame time multiplied by the smoothed scale. Particles,
            // gates, wind, trails and ground effects use it; kite control, cinematics, triggers,
            // bird, cloth and sound use the real frame time.
            RunTime scaledRunTime = runTime;
            m_world.MetricData.TimePlayed += dt;

            Vector3 kiteOldPos = m_world.Kite.Entity.Spatial.Position;
            // Eases the time scale toward World.TimeScaleEnv at rate 4·dt. TimeScaleEnv is written
            // later in this method from the gate check, so slow motion near a gate takes effect
            // smoothly from the next frame.
            float scale = MathUtil.Lerp(dt * 4.0f, m_smoothTimeScale, m_world.TimeScaleEnv);
            m_smoothTimeScale = scale;

            // Vignette visibility from kite height: 1 at or below Z 300, 0.5 at 312.5, and 0 from
            // 325 up. It is held at 0 once the game is finished.
            float vis = 1.0f - MathUtil.Saturate((kiteOldPos.Z - 300) / 25);
            if (m_finishedGame)
            {
                vis = 0;
            }
            // Alpha is 1 − vis, so the overlay is invisible low down and opaque near the top,
            // while its scale shrinks from 2 to 1 as it appears.
            m_vignette.Tint = new Color(0.8f, 0.9f, 1.0f, 1.0f -vis);
            m_vignette.Scale = new Vector2(1 + vis * vis);
            m_vignetteScale = vis;

            scaledRunTime.FrameTime = dt * scale;

            m_world.Cinematics.Update(runTime);
            m_world.Triggers.Update(runTime, m_world);

            // Update Kite
            KiteController.Update(Game, m_world.Kite, runTime);
            // Ground kicks use the kite's position after KiteController.Update has moved it this
            // frame.
            UpdateMovementEnvironmentParticles(m_world.Particles, Game.Sounds, m_world.Kite.Entity.Spatial, m_world.Kite.Velocity, m_kiteParticleEnvSpatial, KiteController.Flapping, m_world.Terrain, scaledRunTime.FrameTime, ref m_kiteParticleUpdateTime, ref m_sndRunSplash, ref m_sndRunGround);
            UpdateMovementEnvironmentParticles(m_world.Particles, Game.Sounds, m_world.Bird.Entity.Spatial, m_world.Bird.Velocity, m_birdParticleEnvSpatial, true, m_world.Terrain, scaledRunTime.FrameTime, ref m_birdParticleUpdateTime, ref m_sndRunSplashBird, ref m_sndRunGroundBird);
            Vector3 kitePos = m_world.Kite.Entity.Spatial.Position;

            // Distance flown adds the kite's movement over this frame, measured across the kite
            // update.
            m_world.MetricData.FlyMeters += (kitePos - kiteOldPos).Length();
            m_world.Gates.Update(m_world.Particles, m_camera.Position, scaledRunTime);
            m_world.Wind.Update(m_world.Particles, m_camera.Position, m_camera.Direction, scaledRunTime);
            m_world.Moorings.UpdateClosestParticles(m_world.Particles, m_camera.Position, scaledRunTime);

            // Scale Target according to Cleanse level
            m_world.Bird.Update(m_world, runTime, kitePos, m_world.Kite.Velocity.Length(), m_camera.Direction, m_world.GuideTargets.GetBestTarget(kitePos, m_world.Gates.CleanseLevel), true);

            // Update Time through Gates
            float timeScale = 1.0f;

            // Looks for a gate within 10 units of the kite; distToGate and closest are read only
            // when one is found.
            float distToGate;
            int closest;
            bool foundGate = m_world.Gates.GetClosestGate(10.0f, m_world.Kite.Entity.Spatial.Position, out distToGate, out closest);

            m_taintScale = 0;
            // Power-up decays by 0.25 per second, and once it goes negative it is clamped to 0 on
            // the next frame.
            if (m_powerupScale < 0)
            {
                m_powerupScale = 0;
            }
            else
            {
                m_powerupScale -= runTime.FrameTime * 0.25f;
            }

            // Set to true only when the nearest gate is uncleansed, which keeps the unclean loop
            // alive; otherwise the loop is faded out below.
            bool stopSnd = false;
            if (foundGate)
            {
                m_sndUncleanSpatial.Position = m_world.Gates.Gates[closest].Position;
                if (!m_world.Gates.Gates[closest].Cleansed)
                {
                    stopSnd = true;
                    // Restarts the looping unclean cue if it is missing, stopped or has a non-zero
                    // Fade.
                    if (m_sndUnclean.Cue == null || m_sndUnclean.Cue.Cue.IsStopped || m_sndUnclean.Cue.Fade > 0)
                    {
                        Game.Sounds.PlaySound(SndUnclean, 100000, true, m_sndUncleanSpatial, ref m_sndUnclean);
                    }
                }

                // Passage is checked using the kite's position before and after this frame's
                // update.
                bool throughGate = m_world.Gates.PassThroughGate(closest, kiteOldPos, m_world.Kite.Entity.Spatial.Position);

                if (throughGate)
                {
                    if (!m_world.Gates.Gates[closest].Cleansed)
                    {
                        // Cleansing a gate also starts the power-up look; passing an already
                        // cleansed gate gives the particle and boost without it.
                        m_world.Gates.CleanseGate(closest);
                        m_world.Particles.CreateParticle(new Handle<ParticleType>("prt_kite_powerup"), m_world.Kite.Entity.Spatial);
                        m_powerupScale = 1;
                    }
                    else
                    {
                        m_world.Particles.CreateParticle(new Handle<ParticleType>("prt_kite_powerup"), m_world.Kite.Entity.Spatial);
                    }

                    // Every pass through a gate boosts the kite and plays the clean cue at the
                    // gate.
                    m_world.Kite.Boost(0.5f);
                    Game.Sounds.PlaySound(SndClean, 0, false, m_world.Gates.Gates[closest].PropEnt.Spatial);
                }
                else
                {
                    if (!m_world.Gates.Gates[closest].Cleansed)
                    {
                        // Normalizes the distance by the 10-unit search radius, then takes the
                        // larger of it and 1 − velocity percent, so slow motion is strong only
                        // when the kite is both close and fast. Example: distance 2 (0.2) and
                        // velocity percent 0.9 (0.1) give distPercent 0.2, SmoothStep(0.3, 1, 0.2)
                        // ≈ 0.37 time scale, and taint 0.8.
                        distToGate /= 10;
                        float speedPercent = 1 - m_world.Kite.VelocityPercent;
                        float distPercent = MathUtil.Max(distToGate, speedPercent);
                        float failurePercent = 1 - distToGate;

                        timeScale = MathUtil.Min(timeScale, MathHelper.SmoothStep(0.3f, 1.0f, distPercent));
                        m_taintScale = failurePercent;
                    }
                }
            }

            if (!stopSnd)
            {
                Game.Sounds.StopSound(m_sndUnclean.Cue, 2.0f);
            }

            // Update camera
            if (m_playMode == PlayMode.Guided)
            {
                // Guided runs free look and ThirdPerson runs the chase camera. FirstPerson only
                // checks the switch button, leaving the camera where it was.
                UpdateFreeLook(runTime.FrameTime);

                if (Game.Controller.UseButton(ButtonSwitchView, 0.3f))
                    m_playMode = PlayMode.ThirdPerson;
            }
            else if (m_playMode == PlayMode.FirstPerson)
            {
                if (Game.Controller.UseButton(ButtonSwitchView, 0.3f))
                    m_playMode = PlayMode.ThirdPerson;
            }
            else if (m_playMode == PlayMode.ThirdPerson)
            {
                UpdateThirdPersonCamera(dt);
            }

            // Stored here and read by the smoothing at the top of the next Update.
            m_world.TimeScaleEnv = timeScale;

            // Update Skybox
            Quaternion newRotation = Quaternion.Multiply(m_skyBox.Spatial.Rotation, m_skyBoxRotation);
            // Applies the per-frame sky rotation blended by frame time, then renormalizes the
            // result.
            newRotation = Quaternion.Lerp(m_skyBox.Spatial.Rotation, newRotation, runTime.FrameTime);
            newRotation.Normalize();
            m_skyBox.Spatial.Rotation = newRotation;
            Vector3 skyPos = m_camera.Spatial.Position;
            // The skybox follows the camera in X and Y but keeps its own depth.
            skyPos.Z = m_skyBox.Spatial.Position.Z;
            m_skyBox.Spatial.Position = skyPos;

            // The sky camera copies the main camera's view with its larger far plane. Multiplying
            // by ToDegrees(1) converts FOV to the degree values SetFOV receives elsewhere (50–90).
            m_skyBoxCamera.SetFOV(m_camera.FOV * MathHelper.ToDegrees(1.0f));
            Vector3 pos = m_camera.Spatial.Position;
            m_skyBoxCamera.Position = pos;
            m_skyBoxCamera.LookAt(pos + m_camera.Direction, Vector3.UnitZ);

            Vector3 posRef = m_cameraReflection.Position;
            m_skyBoxCameraReflection.SetFOV(m_camera.FOV * MathHelper.ToDegrees(1.0f));
            m_skyBoxCameraReflection.Position = posRef;
            // The reflection sky camera follows the mirrored camera, with the same downward up
            // vector it uses.
            m_skyBoxCameraReflection.LookAt(posRef + m_cameraReflection.Direction, -Vector3.UnitZ);

            // Re-aims both sun billboards at the sky camera each frame.
            Vector3 sunViewDir = m_skySun.Spatial.Position - m_skyBoxCamera.Position;
            sunViewDir.Normalize();

            //This rotates the billboard towards the camera
            Quaternion firstRot = MathUtil.CreateRotation(ref sunViewDir, Vector3.UnitZ);
            Quaternion sunRot = Quaternion.Multiply(firstRot, Quaternion.CreateFromAxisAngle(Vector3.UnitX, (float)(Math.PI / 2.0)));
            m_skySun.Spatial.Rotation = sunRot;
            m_skySun2.Spatial.Rotation = sunRot;

            //Update water. Take wind velocity for replicating waves
            Vector3 watPos = m_camera.Spatial.Position;
            watPos.Z = 10;
            // Wind at the kite's pre-update position, nudged by 0.01 on X and Y. Speeds between 0
            // and 1 are raised to unit length and larger ones are kept; wndLength keeps the length
            // before normalizing, for the wind volume below.
            Vector3 curVelocity = m_world.Wind.GetWindVelocity(kiteOldPos);
            curVelocity.X += 0.01f; //avoid some artifacts..
            curVelocity.Y += 0.01f;
            float wndLength = curVelocity.Length();
            if (wndLength < 1.0f && wndLength > 0)
            {
                curVelocity.Normalize();
            }

            // Water drift velocity eases toward the wind by the scaled frame time.
            curVelocity = Vector3.Lerp(m_waterMovementVelocity, curVelocity, scaledRunTime.FrameTime);
            m_waterMovementVelocity = curVelocity;

            // Snaps the water plane to follow the camera in 100-unit steps offset by the drift.
            // Example: camera X 250 with drift −3 gives 250 − (247 % 100) = 203. C# % keeps the
            // sign, so X −30 with no drift snaps to 0.
            watPos.Y -= (watPos.Y + m_waterMovement.Y) % 100;
            watPos.X -= (watPos.X + m_waterMovement.X) % 100;

            // Drift advances at half the wind velocity, after the snap, so the next frame's snap
            // uses the updated offset.
            m_waterMovement.X -= curVelocity.X * scaledRunTime.FrameTime * 0.5f;
            m_waterMovement.Y -= curVelocity.Y * scaledRunTime.FrameTime * 0.5f;
            m_water.Spatial.Position = watPos;



            // Kite tail
            Vector3 kiteLengthfactor = m_world.Kite.Entity.Spatial.Forward * 0.2f;
            // Tail points sit 0.2 back along the kite's forward axis and 0.35 to each side,
            // sharing the kite's rotation.
            Vector3 kiteWidthFactor = m_world.Kite.Entity.Spatial.Right * 0.35f;
            
            m_kiteTailSpatialR.Rotation = m_world.Kite.Entity.Spatial.Rotation;
            m_kiteTailSpatialR.Position = m_world.Kite.Entity.Spatial.Position - kiteLengthfactor + kiteWidthFactor;
            
            m_kiteTailSpatialL.Rotation = m_world.Kite.Entity.Spatial.Rotation;
            m_kiteTailSpatialL.Position = m_world.Kite.Entity.Spatial.Position - kiteLengthfactor - kiteWidthFactor;

            // Particles around kite
            if (m_cloudUpdate > CloudRefreshTime)
            {
                // Counts real (unscaled) time. Each time it passes CloudRefreshTime it resets, and
                // one cloud and one fog particle spawn at the kite.
                m_cloudUpdate = 0;
                m_world.EnvParticles.CreateParticle(CloudPrt, m_world.Kite.Entity.Spatial.Position, Quaternion.Identity);
                m_world.EnvParticles.CreateParticle(FogPrt, m_world.Kite.Entity.Spatial.Position, Quaternion.Identity);
            }
            else
            {
                m_cloudUpdate += dt;
            }

            if (m_sndWind.Cue != null)
            {
                // Wind volume falls as wind and kite speed rise, up to 0.1 when both are zero.
                // Example: wind 2 and velocity percent 0.5 give 1 − 0.85 = 0.15, times 0.1 =
                // 0.015, eased in at rate 4·dt.
                float windVol = (1f - MathUtil.Saturate(wndLength * 0.2f + m_world.Kite.VelocityPercent * 0.9f)) * 0.1f;
                m_sndWind.Cue.Fade = MathUtil.Lerp(runTime.FrameTime * 4, m_sndWind.Cue.Fade, windVol);
                // The wind source sits just ahead of the camera, shifted slightly downwind.
                m_spatialWind.Position = m_camera.Position + curVelocity * 0.1f + m_camera.Spatial.Forward * 0.1f;
            }

            // Sound, particles, trails and cloth update after the camera is placed, so they use
            // this frame's view.
            Game.Sounds.UpdatePositional(runTime, m_camera);
            m_world.Particles.Update(scaledRunTime, m_camera);
            m_world.ParticleGeo.Update(scaledRunTime, m_camera, m_world.Particles);
            m_world.EnvParticles.Update(scaledRunTime, m_camera);
            m_world.EnvParticleGeo.Update(scaledRunTime, m_camera, m_world.EnvParticles);
            m_world.Polytrails.Update(scaledRunTime, m_camera);
            m_world.PolytrailGeo.Update(scaledRunTime, m_camera, m_world.Polytrails);
            m_world.Cloth.Update(runTime, m_camera.Spatial, curVelocity, 0.5f);

            Vector3 rendererSunDir = LightPos;
            MathUtil.Normalize(ref rendererSunDir);
            
            RenderHelper.Update(runTime, Game.Shaders, m_camera.Spatial.Forward, m_camera.Spatial.Up, m_camera.Spatial.Right, rendererSunDir, m_sun, 500.0f);
            
            // Back toggles the debug readout; while it is on, wind rotations update and the text
            // is rebuilt each frame.
            if (Game.Controller.Pushed(Button.Back))
            {
                m_textFlyDataOn = !m_textFlyDataOn;
            }
            
            if (m_textFlyDataOn)
            {
                m_world.Wind.UpdateRotations(scaledRunTime.FrameTime);
                UpdateFlyDataText();
            }

            // Random spin about Z of up to ten times the scaled frame time times a fixed factor
            // each frame.
            Quaternion randChange = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathUtil.Rand(0.0f, scaledRunTime.FrameTime * 10) * 0.017453292f);
            m_skySun2.Spatial.Rotation = Quaternion.Multiply(randChange, m_skySun2.Spatial.Rotation);

            // dirToCam is the direction from the origin to the second sun. Its squared dot with
            // the view, mapped to (1 + d²)/2, gives 1 when looking straight toward or away from it
            // and 0.5 side-on.
            Vector3 dirToCam = m_skySun2.Spatial.Position;
            dirToCam.Normalize();
            float dot = Vector3.Dot(dirToCam, m_camera.Direction);
            dot *= dot;
            dot = (1 + dot) * 0.5f;
            
            // Both suns ease toward a random size between SunScale1 and SunScale2. The second is
            // ten times larger, weighted by the facing term, and eases twice as fast.
            m_skySun2.Spatial.Scale = new Vector3(MathUtil.Lerp(scaledRunTime.FrameTime * 2, m_skySun2.Spatial.Scale.X, MathUtil.Lerp(MathUtil.Rand(0.0f, 1.0f), SunScale1, SunScale2) * 10.0f * dot));
            m_skySun.Spatial.Scale = new Vector3(MathUtil.Lerp(scaledRunTime.FrameTime, m_skySun.Spatial.Scale.X, MathUtil.Lerp(MathUtil.Rand(0.0f, 1.0f), SunScale1, SunScale2)));
            
            // With the ratio at 1, the lerps below give MaxHeight 5 and MaxVelocity 10.
            float graphicsQualityRatio = 1.0f;
            if (graphicsQualityRatio > 1.0f)
            {
                graphicsQualityRatio = 1.0f;
            }
            m_world.Kite.MaxHeight = MathUtil.Lerp(graphicsQualityRatio, 5.0f, 5.0f);
            m_world.Kite.MaxVelocity = MathUtil.Lerp(graphicsQualityRatio, 5.0f, 10.0f);

            //Draw string
            if (m_world.Kite.Anchored)
            {
                // While anchored, the string runs from a point 0.15 along the kite's negative
                // local Y to the anchor. It is centred at the midpoint, its Y scale is set to the
                // distance, and it is tinted red.
                Vector3 anchorPos = m_world.Moorings.Anchors[m_world.Kite.AnchorIndex].Position;
                Vector3 kitePosTemp = m_world.Kite.Entity.Spatial.Position - Vector3.Transform(Vector3.UnitY, m_world.Kite.Entity.Spatial.Rotation) * 0.15f;
                Vector3 dirToAnchor = anchorPos - kitePosTemp;

                m_tempString.Spatial.Position = kitePosTemp + dirToAnchor * 0.5f;
                float disToAnchor = dirToAnchor.Length();
                dirToAnchor.Normalize();
                m_tempString.Spatial.Scale = new Vector3(0.1f, disToAnchor, 0.1f);
                m_tempString.Tint = new Vector4(1.0f, 0.0f, 0.0f, 1.0f);
                
                m_tempString.Spatial.Rotation = MathUtil.CreateRotation(ref dirToAnchor, Vector3.UnitZ);
                
            }
            if (m_world.Kite.AnchorInRange)
            {
                // An anchor in range gets a faint white string from the anchor to the kite, one
                // unit shorter than the gap and never shorter than 0.1.
                Vector3 anchorPos = m_world.Moorings.Anchors[m_world.Kite.AnchorInRangeIndex].Position;
                Vector3 dirToAnchor = m_world.Kite.Entity.Spatial.Position - anchorPos;

                m_tempStringInRange.Spatial.Position = anchorPos + dirToAnchor * 0.5f;
                float disToAnchor = dirToAnchor.Length() - 1.0f;
                if (disToAnchor < 0.1f)
                {
                    disToAnchor = 0.1f;
                }
                dirToAnchor.Normalize();
                m_tempStringInRange.Spatial.Scale = new Vector3(0.1f, disToAnchor, 0.1f);
                m_tempStringInRange.Tint = new Vector4(1.0f, 1.0f, 1.0f, 0.3f);

                m_tempStringInRange.Spatial.Rotation = MathUtil.CreateRotation(ref dirToAnchor, Vector3.UnitZ);
            }

            // Finishing the game
            if (!m_finishedGame && kitePos.Z > 325.0f)
            {
                // Climbing above Z 325 starts the ending once; the vignette is already fully
                // opaque at that height.
                m_finishedGame = true;
                m_timeSinceFinishedGame = 0.0f;
            }
            else if (m_finishedGame && m_timeSinceFinishedGame > 7.5f)
            {
                // From 7.5 s to 15 s the credits fade in linearly: at 11.25 s, alpha is 0.5 for
                // the first block and 0.4 for the second.
                if (m_timeSinceFinishedGame < 15.0f)//15 sec
                {
                    m_credits1.Cull = false;
                    m_credits2.Cull = false;

                    float alpha = (m_timeSinceFinishedGame - 7.5f) / 7.5f;

                    m_credits1.Tint = new Color(0.5f, 0.5f, 0.5f, 1.0f * alpha);
                    m_credits2.Tint = new Color(0.5f, 0.5f, 0.5f, 0.8f * alpha);
                }
                else
                {
                    // At 15 s the flag clears and the menu makes a new world.
                    m_finishedGame = false;
                    Game.Scenarios.MenuScreen.MakeNewWorld(runTime, true);
                }
            }
            else
            {
                // Credits stay hidden before the ending and during its first 7.5 s.
                m_credits1.Cull = true;
                m_credits2.Cull = true;
            }

            if (m_finishedGame)
            {
                // The timer advances after the checks, so it reads 0 on the frame the ending
                // starts.
                m_timeSinceFinishedGame += dt;
            }
        }

        /// <summary>
        /// Orbits the chase camera around the kite. SuggestedLookDirection supplies a smoothed
        /// position, focus and FOV intensity, and the right stick adds a pan and tilt offset that
        /// springs back after release. The result is kept above terrain and water, and a mirrored
        /// reflection camera is built from it.
        /// </summary>
        private void UpdateThirdPersonCamera(float frameTime)
        {
            // Zoom
            if (Game.Controller.UseButton(ButtonZoomClickStick, 0.2f))
            {
                // Stepping below 0 wraps to MinZoom, then SnapFloor snaps the value to the 1/3
                // grid. SuggestedLookDirection eases m_zoom afterwards, so the step does not last.
                m_zoom -= 0.333333f;
                if (m_zoom < 0.0f)
                {
                    m_zoom = MinZoom;
                }
                m_zoom = MathUtil.SnapFloor(m_zoom, 0.0f, MinZoom, 0.333333f);
            }

            // InvertLook flips only the vertical axis, which drives tilt.
            Vector2 rightStick = Game.Controller.AnalogR;

            if (Game.GameSettings.InvertLook)
            {
                rightStick.Y = -rightStick.Y;
            }

            float tiltAmount = 0.0f;
            float panAmount = 0.0f;

            if (!Game.Controller.Held(ButtonZoomSmoothStick))
            {
                // Holding the zoom stick suspends look input and keeps the return timer at 0.
                tiltAmount = rightStick.Y;
                // Stick values under 0.1 in magnitude are ignored. The offset eases toward a
                // rotation of the stick value in radians at rate 4 per second.
                if ((tiltAmount * tiltAmount) > 0.01f)
                {
                    Quaternion tilt = Quaternion.CreateFromAxisAngle(Vector3.UnitX, -tiltAmount);
                    m_tilt = Quaternion.Lerp(m_tilt, tilt, frameTime * 4);
                    m_timeSinceLook = 0.0f;
                }

                panAmount = rightStick.X;
                if ((panAmount * panAmount) > 0.01f)
                {
                    Quaternion pan = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -panAmount);
                    m_pan = Quaternion.Lerp(m_pan, pan, frameTime * 4);
                    m_timeSinceLook = 0.0f;
                }

                m_timeSinceLook += frameTime;
            }
            else
            {
                m_timeSinceLook = 0.0f;
            }

            // Return-to-centre rate grows with the square of idle time: (t/5)²·10·dt gives 0 right
            // after looking, 2.5·dt at 2.5 s, and nearly 10·dt just before 5 s. From 5 s on, the
            // blend is skipped.
            float timeSinceLook = m_timeSinceLook;
            if (timeSinceLook < 5.0f)
            {
                timeSinceLook *= 0.2f;
                timeSinceLook *= timeSinceLook;
                timeSinceLook *= 10.0f;
                timeSinceLook *= frameTime;
                m_tilt = Quaternion.Lerp(m_tilt, Quaternion.Identity, timeSinceLook);
                m_pan = Quaternion.Lerp(m_pan, Quaternion.Identity, timeSinceLook);
            }

            Vector3 camPos;
            float zoomScale;
            Vector3 lookFocus;
            float zoomIntensity;

            Vector3 dir;
            SuggestedLookDirection(frameTime, m_world.Kite, out camPos, out lookFocus, out dir, out zoomScale, out zoomIntensity);

            Quaternion rotation = MathUtil.CreateRotation(ref dir, Vector3.UnitZ);
            // The orientation is smoothed at rate 10 per second and kept in m_cameraLastRotation
            // for the next frame.
            rotation = Quaternion.Lerp(m_cameraLastRotation, rotation, frameTime * 10);
            m_cameraLastRotation = rotation;

            // Floor is terrain plus MinCameraHeight, but never below 11, one unit above the water
            // plane.
            float terrainHeight = m_world.Terrain.GetSmoothHeight(camPos) + MinCameraHeight;
            if (terrainHeight < MinCameraHeight + 10)
            {
                terrainHeight = MinCameraHeight + 10;
            }
            if (terrainHeight > camPos.Z)
            {
                camPos.Z = terrainHeight;
            }

            // Target FOV lies between 50 and 90 degrees by intensity, then is blended with last
            // frame's value by frameTime.
            float fov = MathUtil.Lerp(zoomIntensity, MINFOV, MAXFOV);
            fov = m_lastFov * (1 - frameTime) + fov * frameTime;
            m_lastFov = fov;
            m_camera.SetFOV(fov);

            m_lastCamPos = camPos;
            // Rotates the focus-to-camera direction by the stick's pan and tilt while keeping the
            // same distance, then aims back at the focus.
            Vector3 penguinDirToCamera = lookFocus - camPos;
            float distPenguinToCamera = penguinDirToCamera.Length();
            penguinDirToCamera.Normalize();
            penguinDirToCamera = -penguinDirToCamera;

            Quaternion camRot = Quaternion.Multiply(m_pan, m_tilt);
            penguinDirToCamera = Vector3.Transform(penguinDirToCamera, camRot);
            camPos = lookFocus + penguinDirToCamera * distPenguinToCamera;
            penguinDirToCamera = -penguinDirToCamera;
            Quaternion orientation = MathUtil.CreateRotation(ref penguinDirToCamera, Vector3.UnitZ);

            m_lastCamDir = penguinDirToCamera;

            Vector3 finalDir = penguinDirToCamera;
            // Height is clamped again because the orbit can lower the camera.
            if (terrainHeight > camPos.Z)
            {
                camPos.Z = terrainHeight;
            }
            m_camera.Position = camPos;
            m_camera.Spatial.Rotation = orientation;
            // The look point is one unit from the camera along the orbit direction.
            lookFocus = finalDir + camPos;

            m_lastCamFocus = lookFocus;
            m_camera.LookAt(lookFocus, Vector3.UnitZ);


            //// For our water look
            m_cameraReflection.Near = m_camera.Near;
            m_cameraReflection.Far = m_camera.Far;
            m_cameraReflection.SetFOV(fov);

            // Mirrors about the water plane at Z 10: Z becomes 20 − Z, the view's Z component
            // flips, and the up vector is inverted.
            finalDir.Z = -finalDir.Z;
            camPos.Z = -camPos.Z + 20;

            m_cameraReflection.Position = camPos;
            lookFocus = finalDir + camPos;
            m_cameraReflection.LookAt(lookFocus, -Vector3.UnitZ);
        }

        /// <summary>
        /// Computes where the chase camera wants to be. It smooths the kite rotation, picks a
        /// distance from speed, and places the camera back along the kite's local Y axis. It then
        /// blends distance and direction with the previous offset in m_lastCamDirToPos. Outputs are
        /// the camera position, the kite position as focus, a smoothed view direction, the zoom
        /// scale and an FOV intensity. Each call advances this smoothing state.
        /// </summary>
        public void SuggestedLookDirection(float frameTime, Kite kite, out Vector3 camPos, out Vector3 focus, out Vector3 inputDir, out float zoomScale, out float fovIntensity)
        {
            // Look Behind Kite Code
            Quaternion kiteRotation = Quaternion.Lerp(m_lastKiteRot, kite.Entity.Spatial.Rotation, frameTime * 10);
            // Kite rotation is smoothed at rate 10 per second. Local +Y is used as the kite's up
            // and +Z as its forward.
            m_lastKiteRot = kiteRotation;

            Vector3 kiteUp = Vector3.Transform(Vector3.UnitY, kiteRotation);
            Vector3 kiteForward = Vector3.Transform(Vector3.UnitZ, kiteRotation);

            Vector3 dir = kiteUp;
            Vector3 camPosition;
            camPosition = new Vector3();
            Vector3 kitePosition = kite.Entity.Spatial.Position;
            focus = kitePosition;
            m_lastFocusPos = focus;

            // camType ends up 2. Because m_lastCamType starts at 0, the first call counts as a
            // change and resets the timer.
            int camType = 2;
            if (KiteController.Flapping)
            {
                camType = 2;
            }
            else
            {
                camType = 2;
            }

            if (camType != m_lastCamType)
            {
                m_lastCamType = camType;
                m_timeSinceCamChange = 0;
            }
            else
            {
                m_timeSinceCamChange += frameTime;
            }

            // camSpeed ramps from 0.1 to 1 over the first second after a type change and scales
            // the blend rates below.
            float camSpeed = m_timeSinceCamChange;
            if (camSpeed > 1)
            {
                camSpeed = 1;
            }
            else if (camSpeed < 0.1f)
            {
                camSpeed = 0.1f;
            }

            // zoomScale = 1 − (1 − v)⁴, so velocity percent 0.5 gives 0.9375. The target distance
            // is 1 + 2·zoomScale, plus 3 while anchored, eased into m_zoom at half the frame time.
            float zoomInPercent = m_world.Kite.VelocityPercent;
            zoomInPercent = 1f - zoomInPercent;
            zoomInPercent *= zoomInPercent;
            zoomInPercent *= zoomInPercent;
            zoomInPercent = 1f - zoomInPercent;
            zoomScale = zoomInPercent;

            float zoomAmount = MinZoom * (1.0f - zoomScale) + MaxZoom * zoomScale;
            if (kite.Anchored)
            {
                zoomAmount += 3.0f;
            }
            zoomAmount = MathUtil.Lerp(frameTime * 0.5f, m_zoom, zoomAmount);
            m_zoom = zoomAmount;

            // Raises the camera by a tenth of the current zoom distance.
            Vector3 heightDisplacement = Vector3.UnitZ * m_zoom * 0.1f;
            float offsetSize;
            Vector3 kiteVelocityDir = kite.Velocity;
            if (kiteVelocityDir.LengthSquared() > 0)
            {
                kiteVelocityDir.Normalize();
            }

            offsetSize = 0;
            if (camType == 1)
            {
                KiteMooring.Anchor anchor = Game.Scenarios.World.Moorings.Anchors[kite.AnchorIndex];
                dir = focus - anchor.Position;
                dir.Normalize();
                Vector3 cross = Vector3.Cross(dir, anchor.Up);
                dir = Vector3.Cross(anchor.Up, cross);
                dir.Normalize();

                camPosition = anchor.Position + anchor.Up - dir;
                camPosition.Z = anchor.Position.Z * 0.5f + focus.Z * 0.5f;
                dir = focus + kiteUp - camPosition;
                dir.Normalize();

                offsetSize = 0;
                if ((camPosition - m_camera.Position).Length() > 5)
                {
                    offsetSize = 0; //Keeps it from looking too weird in anchor
                }

            }
            else if (camType == 2)
            {
                if (kiteVelocityDir.LengthSquared() > 0)
                {
                    // Look Behind Kite, while also looking at the floor a bit to get out feeling of velocity
                    dir = kiteUp - kiteForward * (1f - zoomInPercent) * 0.5f;
                    // At full speed dir is the kite's up axis alone; slower speeds mix in up to
                    // half of −forward. Z is scaled by 0.8 before normalizing.
                    dir.Z = dir.Z * 0.8f;
                    dir.Normalize();
                    camPosition = kite.Entity.Spatial.Position - dir * zoomAmount + heightDisplacement;
                }
                else
                {
                    // Look Behind Kite
                    dir = kiteUp - kiteForward;
                    dir.Normalize();
                    camPosition = kite.Entity.Spatial.Position - dir * zoomAmount + heightDisplacement;
                }

                offsetSize = Vector3.Dot(dir, kiteUp) * (1 + zoomScale);
                if (offsetSize < 0)
                {
                    offsetSize = -offsetSize;
                }
            }
            else//Our main.. Looks behind kite
            {
                offsetSize = 0;
                
                dir = kiteUp - kiteForward;
                dir.Normalize();
                camPosition = kite.Entity.Spatial.Position - dir * zoomAmount + heightDisplacement;
            }

            // The distance blend rate is frameTime × camSpeed × kite speed clamped to 1..10; the
            // direction blends at 5 × frameTime × camSpeed.
            float dirLerpSpeed = MathUtil.Clamp(kite.Velocity.Length(), 1, 10);
            float lerpAlpha = frameTime * camSpeed * dirLerpSpeed;

            m_lastFocusOffset = offsetSize;

            Vector3 dirToCamOffset = m_lastCamDirToPos;
            float distToCamOffset = dirToCamOffset.Length();

            Vector3 dirToGlobalCam = camPosition - focus;
            float distToGlobalCam = dirToGlobalCam.Length();
            distToGlobalCam = MathUtil.Lerp(lerpAlpha, distToCamOffset, distToGlobalCam);

            dirToGlobalCam = Vector3.Lerp(dirToCamOffset, dirToGlobalCam, frameTime * 5.0f * camSpeed);
            // Guarded so a zero offset is not normalized.
            if (dirToGlobalCam.LengthSquared() > 0)
            {
                dirToGlobalCam.Normalize();
            }
            dirToGlobalCam *= distToGlobalCam;

            m_lastCamDirToPos = dirToGlobalCam;
            camPosition = focus + dirToGlobalCam;

            fovIntensity = 1;

            Vector3 newDirToCam = dirToGlobalCam;
            Vector3 kiteVelocity = m_world.Kite.Velocity;
            if (kiteVelocity.LengthSquared() > 0)
            {
                newDirToCam.Normalize();
                kiteVelocity.Normalize();
            }
            // Picks FOV Amount
            fovIntensity = 1f - Vector3.Dot(newDirToCam, kiteVelocity);
            // Works out to 1 − d², where d is the dot of the focus-to-camera and velocity
            // directions, averaged with zoomScale. A camera straight behind or ahead of the motion
            // gives 0; side-on gives 1.
            fovIntensity = 1.0f - fovIntensity;
            fovIntensity = fovIntensity * fovIntensity;
            fovIntensity = 1.0f - fovIntensity;
            fovIntensity = (fovIntensity + zoomScale) * 0.5f;

            if (kite.Anchored)
            {
                // When anchored, the intensity cannot exceed 1 − AnchorDistPercent.
                fovIntensity = MathUtil.Min(1f - kite.AnchorDistPercent, fovIntensity);
            }
            // The view direction eases at frameTime × zoomInPercent × camSpeed, so it barely turns
            // while the kite is nearly still.
            dir = Vector3.Lerp(m_lastSuggestedDir, dir, frameTime * zoomInPercent * camSpeed);
            if (dir.LengthSquared() > 0)
            {
                dir.Normalize();
            }
            m_lastSuggestedDir = dir;

            inputDir = dir;
            camPos = camPosition;
        }

        /// <summary>
        /// Free-flying map camera. Left-stick deltas move it in the horizontal look frame, and
        /// right-stick deltas pan and tilt. Holding the zoom stick turns vertical right-stick
        /// motion into height. Position is carried in m_lastCamPos, which the chase camera also
        /// writes.
        /// </summary>
        private void UpdateFreeLook(float frameTime)
        {
            Vector2 analogStickL = Game.Controller.AnalogL;
            Vector2 deltaAnalogStickL = Game.Controller.AnalogDeltaL;

            float stickXSq = analogStickL.X * analogStickL.X;
            float stickYSq = analogStickL.Y * analogStickL.Y;
            // Speed per axis grows with the stick's fourth power times 50 per second, clamped with
            // a lower bound of 10 and an upper bound of 250 times the squared stick value.
            float accelX = (stickXSq * stickXSq) * 50.0f * frameTime;
            float accelY = (stickYSq * stickYSq) * 50.0f * frameTime;

            m_mapMoveAccel.X = MathUtil.Clamp(m_mapMoveAccel.X + accelX, 10.0f, 250.0f * stickXSq);
            m_mapMoveAccel.Y = MathUtil.Clamp(m_mapMoveAccel.Y + accelY, 10.0f, 250.0f * stickYSq);

            Vector2 rightStickDelta = Game.Controller.AnalogDeltaR;
            // A full delta of 1 turns by pi radians.
            m_panAngle += rightStickDelta.X * MathHelper.Pi;
            float tilt = m_tiltAngle;
            float height = 0;
            if (Game.Controller.Held(ButtonZoomSmoothStick))
            {
                height += rightStickDelta.Y;
            }
            else
            {
                tilt -= rightStickDelta.Y * MathHelper.Pi;
                // Tilt is measured from +Z and clamped between the free-look limits.
                tilt = MathUtil.Clamp(tilt, FREELOOKMINTILT, FREELOOKMAXTILT);
                m_tiltAngle = tilt;
            }

            float cosTilt = (float)(Math.Cos(tilt));
            float sinTilt = (float)(Math.Sin(tilt));

            float sinPan = (float)(Math.Sin(m_panAngle));
            float cosPan = (float)(Math.Cos(m_panAngle));

            // Spherical look direction: tilt 0 looks straight up and pi/2 is horizontal; pan 0
            // faces +Y and pan pi/2 faces +X.
            Vector3 lookDir = new Vector3(sinPan * sinTilt, cosPan * sinTilt, cosTilt);
            lookDir.Normalize();

            // Horizontal vector at right angles to the look direction, used for sideways movement.
            Vector3 rightSide = new Vector3(-lookDir.Y, lookDir.X, 0);

            Vector3 currentPosition = m_lastCamPos;
            currentPosition -= rightSide * (deltaAnalogStickL.X * m_mapMoveAccel.X);
            currentPosition -= lookDir * (-deltaAnalogStickL.Y * m_mapMoveAccel.Y);
            currentPosition.Z += height;

            m_lastCamPos = currentPosition;
            m_camera.Position = currentPosition;

            m_camera.LookAt(lookDir + currentPosition, Vector3.UnitZ);

            m_mapPosition = currentPosition;

            /////Camera reflection///////////////
            lookDir.Z = -lookDir.Z;
            // Same water mirror as the chase camera: Z becomes 20 − Z.
            currentPosition.Z = -currentPosition.Z + 20;
            m_cameraReflection.Position = currentPosition;
            Vector3 focus = lookDir + currentPosition;
            m_cameraReflection.LookAt(focus, -Vector3.UnitZ);
        }

        public void UpdateFlyDataText()
        {
            StringBuilder stringBuilder = m_textFlyData.Text;
            // Reuses the text's own builder, clearing it first.
            stringBuilder.Length = 0;

            // Speed is truncated to one decimal, so 3.47 shows as 3.4; positions are cast to int,
            // truncating toward zero.
            stringBuilder.AppendLine("Velocity: " + (int)(m_world.Kite.Velocity.Length() * 10) / 10f);

            stringBuilder.Append("X " + (int)m_world.Kite.Entity.Spatial.Position.X);
            stringBuilder.Append("    |    Y " + (int)m_world.Kite.Entity.Spatial.Position.Y);
            stringBuilder.AppendLine("    |    Z " + (int)m_world.Kite.Entity.Spatial.Position.Z);

            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
        }

        /// <summary>
        /// Renders in passes: an optional sun shadow map, then a G-buffer of terrain and props.
        /// Next comes a reflection pass through the mirrored cameras, then the main scene into the
        /// post-process target. The vignette and credits, light shading, post-processing,
        /// cinematics and debug text follow. Keys 0, 8 and 9 switch off post-processing,
        /// multisampling and shadows.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            // Sky colour is reset every frame. Fog is the fog colour scaled per channel by it,
            // which gives (0.4, 0.63, 1.0) with these values.
            m_skyColor = new Color(0.8f, 0.9f, 1.0f, 1);
            Vector4 vSkyColor = m_skyColor.ToVector4();
            m_sun.Hue = m_skyColor;
            Vector3 vFogColor = new Vector3(m_fogColor.X * vSkyColor.X, m_fogColor.Y * vSkyColor.Y, m_fogColor.Z * vSkyColor.Z);
            Color colorFog = new Color(vFogColor);
            renderer.FogColor = vFogColor;

            m_skyBox.Tint = vSkyColor;

            // Gate taint desaturates the image and shifts the tint from grey 0.5 toward a lower
            // green. The power-up then pulls it toward a higher green and sets saturation to its
            // square, capped at 0.99.
            renderer.Desaturation = m_taintScale;
            Vector3 tints = Vector3.Lerp(new Vector3(0.5f), new Vector3(0.5f, 0.4f, 0.5f), m_taintScale);
            tints = Vector3.Lerp(tints, new Vector3(0.5f, 0.6f, 0.5f), m_powerupScale);
            renderer.Tint = tints;

            float saturation = m_powerupScale * m_powerupScale;
            if (saturation > 0.99f)
            {
                saturation = 0.99f;
            }
            renderer.Saturation = saturation;

            if (Game.Controller.KeyState.IsKeyDown(Keys.D8))
            {
                Game.GraphicsDeviceManager.PreferMultiSampling = false;
            }
            else
            {
                Game.GraphicsDeviceManager.PreferMultiSampling = true;
            }

            // The sun light is pushed before any pass.
            renderer.Push(m_sun, true);

            bool shadows = true;
            if (Game.Controller.KeyState.IsKeyDown(Keys.D9))
            {
                shadows = false;
            }

            if (shadows)
            {
                // The shadow camera is fitted to the main camera. Props, cloth and bird are then
                // drawn into a shadow target cleared to white; terrain is not drawn into it.
                m_sun.UpdateShadowCamera(m_camera);
                Camera shadowCamera = m_sun.ShadowCamera;
                renderer.SetShadowRenderTarget();
                renderer.ClearScreen(Color.White);
                renderer.Push(m_world.PropWorld.PropEntities, shadowCamera);
                renderer.Push(m_world.Cloth.MeshEntities, shadowCamera);
                renderer.Push(m_world.Bird.Entity, shadowCamera);
                renderer.FlushMeshesShadow();
            }

            // The G-buffer holds terrain and props seen from the main camera.
            renderer.SetGBufferRenderTarget();
            renderer.ClearScreen(Color.White);
            renderer.Push(m_world.TerrainGeometry.Meshes, m_camera);
            renderer.Push(m_world.PropWorld.PropEntities, m_camera);
            renderer.FlushMeshesGBuffer(m_camera);
            renderer.DefaultRasterizerState();

            
            // Reflect stuff on the
            bool showReflection = true;
            // Reflection pass at LODOffset 1 into a target cleared to transparent black. DrawScene
            // in reflection mode leaves out terrain and water, and the offset is reset before the
            // main pass.
            renderer.LODOffset = 1;
            renderer.SetReflectionRenderTarget();
            renderer.ClearScreen(new Color(0, 0, 0, 0));
            DrawScene(renderer, runTime, m_cameraReflection, m_skyBoxCameraReflection, false, true);
            renderer.LODOffset = 0;
            renderer.PostProcessReflect();
            
            bool drawPostProcess = true;
            if (Game.Controller.KeyState.IsKeyDown(Keys.D0))
            {
                drawPostProcess = false;
            }
            // Without post-processing, the render target is ended so the main pass draws directly.
            if (drawPostProcess)
            {
                renderer.SetPostProcessTarget();
            }
            else if (shadows || showReflection)
            {
                renderer.EndRenderTarget();
            }

            renderer.ClearScreen(colorFog);
            // The lower cloud layer takes half the fog colour, with alpha 2 × 0.5 = 1.
            m_cloudLayerUnder.Tint = new Vector4(m_fogColor.X, m_fogColor.Y, m_fogColor.Z, 2.0f) * 0.5f;
            renderer.AmbientLight = vSkyColor * 0.5f;
            renderer.FogDistance = m_camera.Far * 0.5f;
            DrawScene(renderer, runTime, m_camera, m_skyBoxCamera, true, false);
            

            // Vignette and credits are drawn only while the vignette shows, that is above about Z
            // 300.25 or once the ending has begun.
            if (m_vignetteScale < 0.99f)
            {
                renderer.Push(m_vignette);
                renderer.FlushSpritesWorld(m_camera);
                renderer.Push(m_credits1);
                renderer.Push(m_credits2);
                renderer.FlushSpritesWorld(m_camera);
            }
            renderer.FlushMeshLightShaderComplete();

            if (drawPostProcess)
            {
                renderer.PostProcess();
            }

            m_world.Cinematics.Draw(renderer, runTime);
            // The debug text is drawn last, after cinematics.
            renderer.DebugDisplay = m_textFlyDataOn;
            if (m_textFlyDataOn)
            {
                renderer.Push(m_textFlyData);
                renderer.FlushSprites();
            }
        }

        /// <summary>
        /// Draws one view in fixed layers, flushing each before the next: sky and suns with the sky
        /// camera, world meshes, terrain, water, the top cloud layer, then environment particles
        /// and particles with trails as alpha. In reflection mode, terrain and water are left out.
        /// Key 7 hides the world meshes.
        /// </summary>
        public void DrawScene(Renderer renderer, RunTime runTime, Camera camera, Camera skyCamera, bool postprocess, bool reflection)
        {
            bool showWorld = true;
            if (Game.Controller.KeyState.IsKeyDown(Keys.D7))
            {
                showWorld = false;
            }

            //Deferred Render
            renderer.FogDistance = skyCamera.Far * 100;
            renderer.PushNoCull(m_skyBox);
            renderer.Push(m_skySun, skyCamera);
            renderer.Push(m_skySun2, skyCamera);
            renderer.FlushMeshAll(runTime.FrameTime, skyCamera, 3, false);
            
            // World layers are fogged at the camera's far plane; the alpha layers below use half
            // of it.
            renderer.FogDistance = camera.Far;
            if (showWorld)
            {
                renderer.Push(m_world.PropWorld.PropEntities, camera);
                renderer.Push(m_world.Cloth.MeshEntities, camera);
                renderer.Push(m_world.Bird.Entity, camera);

                // Anchor strings are pushed without culling, alongside the world meshes.
                if (m_world.Kite.Anchored)
                {
                    renderer.PushNoCull(m_tempString);
                }
                if (m_world.Kite.AnchorInRange)
                {
                    renderer.PushNoCull(m_tempStringInRange);
                }
                renderer.FlushMeshOpaque(runTime.FrameTime, camera, 300, true);
            }

            if (!reflection)
            {
                renderer.Push(m_world.TerrainGeometry.Meshes, camera);
            }
            renderer.FlushMeshAll(runTime.FrameTime, camera, 101, false);

            //Simple Draw
            if (!reflection)
            {
                renderer.PushNoCull(m_water);
            }
            renderer.FlushMeshAll(runTime.FrameTime, camera, 1, false);

            renderer.PushNoCull(m_cloudLayer);
            renderer.FlushMeshAll(runTime.FrameTime, camera, 10, false);

            //Alpha render
            renderer.FogDistance = camera.Far * 0.5f;
            // Environment particles are flushed before the gameplay particles and trails.
            renderer.Push(m_world.EnvParticleGeo.Meshes, camera);
            renderer.FlushMeshAlpha(runTime.FrameTime, camera, 50, true, false);

            renderer.Push(m_world.ParticleGeo.Meshes, camera);
            renderer.Push(m_world.PolytrailGeo.Meshes, camera);
            renderer.FlushMeshAlpha(runTime.FrameTime, camera, 50, true, false);

            renderer.FlushMeshAll(runTime.FrameTime, camera, 10, false);
        }
    }
}
