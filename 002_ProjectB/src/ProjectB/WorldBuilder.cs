/*
 * Runs the in-game world editor as a Scenario that switches between placing props and sculpting or
 * painting terrain, driven by controller and mouse input. Each Update runs the active mode's edit
 * step, moves a shared map position and camera state (pan, tilt, zoom, move speed), swaps which of
 * two cameras fills the large viewport, and advances a two-stage autosave. Prop mode passes the
 * map position and camera orientation to a PropBuilder. Terrain mode edits heights and colors on
 * the World's terrain and rebuilds geometry near the cursor. Draw renders a prop shadow map, then
 * both views and the UI, while SwitchModeStart and SwitchModeEnd rebuild the world from its data.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
/// <summary>
/// World editor as a scenario.
/// 
/// It is in charge of switching into terrain edit and back into prop edit right now.
/// </summary>
public class WorldBuilder : Scenario
{
   /// <summary>
   /// The editing modes. The BuilderMode setter casts a value straight to
   /// WorldBuilderOverlay.BuildMode by its underlying number, so the order here has to match the
   /// overlay's enum.
   /// </summary>
   private enum BuildMode
   {
      Prop,
      Terrain,
      All
   }

   /// <summary>
   /// Normalized screen rectangles for the two views. The camera in use gets LargeWindow and the
   /// other gets SmallWindow. The constructor's eraser sprite is laid out from the same
   /// 0.7/0.6/0.9/0.9 corners as SmallWindow.
   /// </summary>
   static readonly private ViewportPosition LargeWindow = new ViewportPosition(0.0f, 0.0f, 1.0f, 0.9f);
   static readonly private ViewportPosition SmallWindow = new ViewportPosition(0.7f, 0.6f, 0.9f, 0.9f);
   
   /// <summary>
   /// zoomAmount is computed as MaxZoom * m_zoom + MinZoom, so m_zoom in 0..1 gives a camera
   /// distance of 1 to 30. The overhead ortho height is OrthoScale times that, or twice that while
   /// the overhead view is large.
   /// </summary>
   private const float MinZoom                      = 1.0f;
   private const float MaxZoom                      = 29.0f;
   private const float OrthoScale                   = 4.0f; 

   private const Button ButtonZoomSmoothStick       = Button.StickL;
   private const Button ButtonZoomClickStick        = Button.StickR;
   /// <summary>
   /// CameraLook keeps m_tilt in this 0.01..0.95 range and uses its square as the blend between the
   /// horizontal and vertical camera offset.
   /// </summary>
   private const float MINTILT                      = 0.01f;
   private const float MAXTILT                      = 0.95f;
   /// <summary>
   /// PropLook clamps m_tilt in radians to between 1 and 179 degrees from straight up. This keeps
   /// its forward vector off the UnitZ up axis that it passes to LookAt.
   /// </summary>
   private const float FREELOOKMINTILT              = 1.0f/180.0f*MathHelper.Pi;
   private const float FREELOOKMAXTILT              = (180.0f-1.0f)/180.0f*MathHelper.Pi;

   /// <summary>
   /// Height of the overhead camera above the map position, and the overhead far plane that
   /// DrawOverhead multiplies by 10 for its fog distance.
   /// </summary>
   private const float CameraOverDistance           = 150.0f;
   private const float FarDistance                  = 800.0f;

   /// <summary>
   /// With equal X and Z, the position (100000, 0, 100000) puts the sun 45 degrees above the +X
   /// horizon.
   /// </summary>
   private const float SunDistance                  = 100000.0f; // I placed the sun very far away so everything lit the same
   private const float MountainHeight               = 200.0f;
   /// <summary>
   /// Z of the water plane. CameraLook's camera height floor of 11 sits one unit above it.
   /// </summary>
   private const float WaterHeight                  = 10.0f;

   /// <summary>
   /// Either pad direction flips between the two modes, because there are only two editable modes
   /// to cycle through.
   /// </summary>
   private const Button ButtonModePrev              = Button.PadL;
   private const Button ButtonModeNext              = Button.PadR;
   private const Button ButtonPlayMode              = Button.PadD;
   private const Button ButtonSwitchView            = Button.PadU;

   // Terrain specific
   private const Button ButtonTrackLay              = Button.A;
   private const Button ButtonTrackDelete           = Button.B;
   private const Button ButtonTrackUndo             = Button.Y;
   private const Button ButtonTrackRedo             = Button.X;

   /// <summary>
   /// Terrain and prop bindings reuse the same face buttons, shoulders and triggers. Only the
   /// active mode's update method reads them, so each press acts in the current mode only.
   /// </summary>
   private const Button ButtonTerrainRaise          = Button.Y;
   private const Button ButtonTerrainLower          = Button.A;
   private const Button ButtonTerrainFlatten        = Button.X;
   private const Button ButtonTerrainPaintPrev      = Button.ShoulderL;
   private const Button ButtonTerrainPaintNext      = Button.ShoulderR;
   private const Button ButtonTerrainAutoPaint      = Button.TriggerL;
   private const Button ButtonTerrainPaint          = Button.TriggerR;

   // Prop specific
   private const Button ButtonPropPrev              = Button.ShoulderL;
   private const Button ButtonPropNext              = Button.ShoulderR;

   /// <summary>
   /// Despite the names, UpdatePropMode uses these triggers to change intensity while a stick is
   /// held, and to change scale otherwise.
   /// </summary>
   private const Button ButtonPropRotateCCW         = Button.TriggerL;
   private const Button ButtonPropRotateCW          = Button.TriggerR;

   private const Button ButtonPropPlace             = Button.A;
   private const Button ButtonPropDelete            = Button.B;
   private const Button ButtonPropUndo              = Button.Y;
   private const Button ButtonPropRedo              = Button.X;

   /// <summary>
   /// Seconds between autosave prompts. Update restarts this timer even when the save device check
   /// fails.
   /// </summary>
   private const float TimeToAutoSave               = 300.0f;

   private BuildMode m_buildMode;
   private WorldBuilderOverlay m_uiOverlay;
   
   private World m_world;

   // Terrain Editor
   private float m_flattenHeight;
   /// <summary>
   /// m_terrainCurrentCursor holds one of these two props: the paint brush while painting and the
   /// arrow otherwise. DrawSide and DrawOverhead draw whichever one it holds.
   /// </summary>
   private PropEntity m_terrainCursorArrow;
   private PropEntity m_terrainPaintBrush;
   private PropEntity m_terrainCurrentCursor;
   /// <summary>
   /// Seconds since the last terrain particle was created or the timer was reset. Height edits
   /// check it against 0.2 s and painting checks it against 0.1 s.
   /// </summary>
   private float m_terrainParticleTimer;
   /// <summary>
   /// Both alter-analysis methods share this counter. They wrap it back to zero after 2 s and 1 s
   /// respectively.
   /// </summary>
   private float m_terrainActionSecondsAccumulation;
   /// <summary>
   /// The constructor does not set this, so it starts at the enum's zero value.
   /// </summary>
   private Terrain.TerrainPalette m_terrainPaletteSelect;

   // Particle presets
   private Handle<ParticleType> m_particleDust;
   private Handle<ParticleType> m_particleSparks;
   private Handle<ParticleType> m_particleExplosion;
   private Handle<ParticleType> m_particleExplosionDust;
   private Handle<ParticleType> m_particleExplosionConfetti;
   private Handle<ParticleType> m_particlePaintGrass;
   private Handle<ParticleType> m_particlePaintRock;
   private Handle<ParticleType> m_particlePaintSnow;
   private Handle<ParticleType> m_particlePaintDirt;
   private Handle<ParticleType> m_particlePaintAuto;

   // Property Editor
   private PropBuilder m_propBuilder;

   // Common for Terrain and Prop mode
   private Vector3 m_mapPosition;
   private float m_zoom;
   private float m_pan;
   private float m_panSnap;
   /// <summary>
   /// Both look methods share this field but use it in different units: a 0.01..0.95 blend in
   /// CameraLook and radians in PropLook.
   /// </summary>
   private float m_tilt;
   /// <summary>
   /// Look-at height from the previous CameraLook frame, used to smooth the next frame's height.
   /// </summary>
   private float m_lastLookAtZ;
   /// <summary>
   /// Per-axis speed multiplier for the left stick. It grows while the stick is deflected, and
   /// MapMove and PropLook share it.
   /// </summary>
   private Vector2 m_mapMoveAccel;
   private Camera m_cameraSide;
   private Camera m_cameraOver;

   // Cameras
   private ScreenSprite m_eraserSprite;
   /// <summary>
   /// True when the overhead camera fills the large viewport. It selects the movement frame in
   /// MapMove, the camera used for particles, the ortho height, and the draw order.
   /// </summary>
   private bool m_overMoveMode;

   private Light m_sun;
   private float m_sunRotation;

   private Vector4 m_skyColor;

   private PropEntity m_water;

   /// <summary>
   /// Two-stage autosave. After TimeToAutoSave, a message is posted and m_autoSaveReady is set. The
   /// save itself runs on the first frame after more than 3 s have passed.
   /// </summary>
   private float m_timeSinceAutoSave;
   private bool m_autoSaveReady;

   /// <summary>
   /// Starts in prop mode, with the side camera in the large window and the overhead camera in the
   /// small one.
   /// </summary>
   public WorldBuilder(GameManager game, World world) : base(game)
   {
      m_world = world;
      m_buildMode = BuildMode.Prop;
      m_uiOverlay = new WorldBuilderOverlay(game, WorldBuilderOverlay.BuildMode.Prop);

      // Builds terrain meshes for the whole terrain once. Later edits only rebuild the area around
      // the cursor.
      m_world.TerrainGeometry.Update(m_world.Terrain);

      // TERRAIN UNIQUE
      m_flattenHeight = 0.0f;
      m_terrainActionSecondsAccumulation = 0.0f;

      m_terrainCursorArrow = new PropEntity(new Handle<Prop>("prp_arrowdown"), game);
      m_terrainCurrentCursor = m_terrainCursorArrow;
      m_terrainPaintBrush = new PropEntity(new Handle<Prop>("prp_paintbrush"), game);

      m_terrainParticleTimer = 0.0f;
      m_particleDust = new Handle<ParticleType>("prt_slamdust");
      m_particleSparks = new Handle<ParticleType>("prt_sparks");
      m_particleExplosion = new Handle<ParticleType>("prt_explosion");
      m_particleExplosionDust = new Handle<ParticleType>("prt_explosiondust");
      m_particleExplosionConfetti = new Handle<ParticleType>("prt_explosionconfetti");
      m_particlePaintAuto = new Handle<ParticleType>("prt_paintauto");
      m_particlePaintGrass = new Handle<ParticleType>("prt_paintgrass");
      m_particlePaintRock = new Handle<ParticleType>("prt_paintrock");
      m_particlePaintSnow = new Handle<ParticleType>("prt_paintsnow");
      m_particlePaintDirt = new Handle<ParticleType>("prt_paintdirt");

      // CAMERA
      m_mapPosition = new Vector3(0.0f); // middle of the world
      m_zoom = 0.5f;
      m_pan = MathHelper.Pi; // start looking south
      m_panSnap = MathHelper.Pi;
      m_tilt = 0.48f;
      m_lastLookAtZ = 0.0f;
      m_mapMoveAccel = new Vector2(0.0f);

      m_cameraOver = new Camera();
      m_cameraOver.Far = FarDistance;
      m_cameraSide = new Camera();
      m_overMoveMode = false;

      m_cameraOver.Orthographic = true;
      // With m_zoom at 0.5 this is 4 * (29 * 0.5 + 1) = 62, the same value CameraLook sets while
      // the side view is large.
      m_cameraOver.OrthographicHeight = OrthoScale * (MaxZoom * m_zoom + MinZoom);
      m_cameraOver.Position = new Vector3(0.0f,0.0f,0.0f);
      m_cameraSide.Position = new Vector3(30.0f, 10.0f, 0.0f);

      m_cameraOver.Viewport = SmallWindow;
      m_cameraSide.Viewport = LargeWindow;

      // Covers the small window at (0.7, 0.6) with size (0.2, 0.3). DrawSide tints it with the sky
      // color as a backdrop when the side view is the small one.
      m_eraserSprite = new ScreenSprite(new Handle<Texture2D>("ui_blankwhite"),
         new Vector2(0.7f,0.6f), new Vector2(0.9f - 0.7f, 0.9f - 0.6f));

      // PROP UNIQUE
      m_propBuilder = new PropBuilder(Game, world.PropWorld);

      m_sun = new Light(new Vector3(SunDistance, 0.0f, SunDistance), SunDistance);
      m_sunRotation = 0.0f;
      m_skyColor = new Vector4(0.9f,0.9f,1.0f,0.8f);

      m_water = new PropEntity(new Handle<Prop>("prp_water"), game);
      // A 2000 by 2000 plane. Update moves it under the side camera every frame so it follows the
      // view.
      m_water.Spatial.Scale = new Vector3(2000.0f,2000.0f,1.0f);
      m_water.Spatial.Position = new Vector3(0.0f,0.0f,WaterHeight);

      m_timeSinceAutoSave = 0.0f;
      m_autoSaveReady = false;

      // This call reads m_propBuilder and m_uiOverlay, so it must stay after both are created.
      UpdatePropSelectedUI();
   }

   private BuildMode BuilderMode
   {
      get
      {
         return m_buildMode;
      }
      set
      {
            // Every mode change goes through this setter, which keeps the overlay in step.
            m_buildMode = value;
            m_uiOverlay.SetMode((WorldBuilderOverlay.BuildMode)value);
      }
   }

   /// <summary>
   /// Runs when leaving the editor. It ends the prop builder's current update, writes the edited
   /// world into its data, then rebuilds the live world from that data.
   /// </summary>
   public override void SwitchModeEnd(RunTime runTime)
   {
      m_propBuilder.PropUpdateEnd();
      m_world.SaveWorldToData();
      m_world.RebuildWorldFromData(Game);
   }

   /// <summary>
   /// Rebuilds the live world from its stored data before editing begins.
   /// </summary>
   public override void SwitchModeStart(RunTime runTime)
   {
      m_world.RebuildWorldFromData(Game);
   }

   public override void Update(RunTime runTime)
   {
      float frameTime = runTime.FrameTime;
      // Reset every frame, so the editor always lights the scene in white.
      m_sun.Hue = new Color(1.0f,1.0f,1.0f);

      // MODE SWITCH and MODE UPDATE
      if(BuildMode.Prop == BuilderMode)
      {
         // Edits run before movement in both modes. They act at the map position left by the
         // previous frame's move, and the camera is then placed from the newly moved position.
         UpdatePropMode(runTime);

         // PropUpdateEnd is called before leaving prop mode. Both pad directions lead to terrain
         // mode because there are only two modes.
         if(Game.Controller.UseButton(ButtonModePrev,0.3f))
         {
            m_propBuilder.PropUpdateEnd();
            BuilderMode = BuildMode.Terrain;
         }
         else if(Game.Controller.UseButton(ButtonModeNext,0.3f))
         {
            m_propBuilder.PropUpdateEnd();
            BuilderMode = BuildMode.Terrain;
         }

         PropLook(runTime.FrameTime);
      }
      else if(BuildMode.Terrain == BuilderMode)
      {
         UpdateTerrainMode(runTime.FrameTime);
         MapMove(runTime.FrameTime);

         if(Game.Controller.UseButton(ButtonModePrev,0.3f))
         {
            BuilderMode = BuildMode.Prop;
         }
         else if(Game.Controller.UseButton(ButtonModeNext,0.3f))
         {
            BuilderMode = BuildMode.Prop;
         }

         CameraLook(runTime.FrameTime);
      }

      // CAMERA MOVE
      if(Game.Controller.UseButton(ButtonSwitchView, 0.5f))
      {
         // Swaps the two cameras' viewports. The large view is the one that gets post-processing
         // and that particles are updated against.
         if(!m_overMoveMode)
         {
            m_cameraOver.Viewport = LargeWindow;
            m_cameraSide.Viewport = SmallWindow;
         }
         else
         {
            m_cameraOver.Viewport = SmallWindow;
            m_cameraSide.Viewport = LargeWindow;
         }
         m_overMoveMode = !m_overMoveMode;
      }

      // POSITION UPDATE
      UpdateMinimapPositionText(ref m_mapPosition);

      // AUTOSAVE
      if(m_autoSaveReady && m_timeSinceAutoSave > 3.0f)
      {
         // Second stage: once the prompt has been up for more than 3 s, the save runs behind a
         // load-screen event, and then both the flag and the timer reset.
         LightSpinLock autoSaveLock = Game.QueueLoadScreenEvent(GameSettings.GameStatus.WritingSave);
         
         if(Game.GameSaves.SaveEvent(autoSaveLock, 15, false, Game.Scenarios.World.WorldData))
         {
            Game.Scenarios.MessageOverlayRight.AddMessage("Save complete!", null, 3.0f, new Vector3(1.0f,1.0f,0.0f));
         }

         m_autoSaveReady = false;
         m_timeSinceAutoSave = 0.0f;
      }
      else if(m_timeSinceAutoSave > TimeToAutoSave)
      {
         // First stage: after TimeToAutoSave seconds, the save is armed only if the device reports
         // OK. The timer restarts either way, so a failed check waits another full 300 s.
         if(Game.GameSaves.DeviceOK())
         {
            Game.Scenarios.MessageOverlayRight.AddMessage("Autosaving...", null, 5.0f, new Vector3(1.0f,1.0f,0.0f));
            m_autoSaveReady = true;
         }

         m_timeSinceAutoSave = 0.0f;
      }

      // Added after the checks, so each check sees the time accumulated up to the previous frame.
      m_timeSinceAutoSave += frameTime;

      m_uiOverlay.Update(runTime);

      // OTHER UPDATES
      if(m_overMoveMode)
      {
         // Particles are updated against whichever camera fills the large window.
         m_world.Particles.Update(runTime, m_cameraOver);
         m_world.ParticleGeo.Update(runTime, m_cameraOver, m_world.Particles);
      }
      else
      {
         m_world.Particles.Update(runTime, m_cameraSide);
         m_world.ParticleGeo.Update(runTime, m_cameraSide, m_world.Particles);
      }

      // The water keeps its own Z and follows the side camera in X and Y.
      m_water.Spatial.Position = new Vector3(m_cameraSide.Position.X,m_cameraSide.Position.Y,m_water.Spatial.Position.Z);

      m_world.Wind.UpdateRotations(frameTime);
   }

   private void UpdateMinimapPositionText(ref Vector3 position)
   {
      m_uiOverlay.UpdatePositionText(ref position);
   }

   /// <summary>
   /// Present a large vibration based on a major action.
   /// </summary>
   public void VibrateDestroyAction()
   {
      Game.Controller.Vibrate(0.2f,0.2f,0.2f);
   }

   /// <summary>
   /// Uses the same first two values as VibrateDestroyAction, with 0.05 instead of 0.2 as the
   /// third.
   /// </summary>
   public void VibrateBuildAction()
   {
      Game.Controller.Vibrate(0.2f,0.2f,0.05f);
   }

   /// <summary>
   /// Scales with rate. Painting passes TriggerR * 0.2, so a full trigger pull gives (0.1, 0.02,
   /// 0.2).
   /// </summary>
   public void VibrateApplyAction(float rate)
   {
      Game.Controller.Vibrate(0.1f,rate*0.1f,rate);
   }

   /// <summary>
   /// Moves the map position in terrain mode with the left stick. Each axis moves by the stick's
   /// delta times m_mapMoveAccel, which ramps up while the stick is deflected.
   /// </summary>
   private void MapMove(float frameTime)
   {
      Vector2 analogL = Game.Controller.AnalogL;
      Vector2 analogDeltaL = Game.Controller.AnalogDeltaL;

      analogL.LengthSquared();

      // Squared here and squared again below, so the ramp grows with the fourth power of
      // deflection: half deflection gives 0.0625 of the full rate.
      float analogLX2 = analogL.X * analogL.X;
      float analogLY2 = analogL.Y * analogL.Y;

      float deltaX = analogLX2 * analogLX2 * 50.0f * frameTime;
      float deltaY = analogLY2 * analogLY2 * 50.0f * frameTime;

      // The upper bound follows the squared deflection. At full deflection and 60 fps, 50/60 ≈
      // 0.83 is added each frame, climbing from 10 to 250 in about 4.8 s. Half deflection caps the
      // speed at 62.5.
      m_mapMoveAccel.X = MathUtil.Clamp(m_mapMoveAccel.X + deltaX, 10.0f, 250.0f * analogLX2);
      m_mapMoveAccel.Y = MathUtil.Clamp(m_mapMoveAccel.Y + deltaY, 10.0f, 250.0f * analogLY2);

      // The overhead view moves directly along world X and Y, matching the top-down picture.
      if(m_overMoveMode)
      {
         m_mapPosition.X += analogDeltaL.X * m_mapMoveAccel.X;
         m_mapPosition.Y += analogDeltaL.Y * m_mapMoveAccel.Y;
      }
      else
      {
         // In the side view, stick Y moves along the pan heading and stick X moves sideways. With
         // pan = π, towards is (0, -1, 0) and side is (1, 0, 0).
         Vector3 towards = new Vector3
         {
            X = (float)Math.Sin((double)m_pan),
            Y = (float)Math.Cos((double)m_pan),
            Z = 0.0f
         };
         Vector3 side = new Vector3
         {
            X = -towards.Y,
            Y = towards.X,
            Z = 0.0f
         };
         m_mapPosition += side * (analogDeltaL.X * m_mapMoveAccel.X);
         m_mapPosition += towards * -(analogDeltaL.Y * m_mapMoveAccel.Y);
      }

      // Every move is passed through ClampToTerrain before it is stored.
      m_world.Terrain.ClampToTerrain(ref m_mapPosition, out m_mapPosition);
   }

   /// <summary>
   /// Terrain-mode camera. Look input pans and tilts, and the scroll wheel or zoom stick zooms. The
   /// side camera orbits the map position at zoomAmount and is held above the ground.
   /// </summary>
   private void CameraLook(float frameTime)
   {
      Vector2 lookDelta = Game.Controller.MouseAnalogR * frameTime;
      // Horizontal look is scaled by π, so a lookDelta.X of 1 turns half a circle.
      m_pan += lookDelta.X * MathHelper.Pi;

      if(Game.Controller.UseButton(Button.MouseScrollDown, 0.1f))
      {
         m_zoom -= 0.1f;
      }
      if(Game.Controller.UseButton(Button.MouseScrollUp, 0.1f))
      {
         m_zoom += 0.1f;
      }
      // Scroll steps are 0.1, so ten notches cover the whole 0..1 zoom range.
      m_zoom = MathUtil.Clamp(m_zoom, 0.0f, 1.0f);

      // Holding the zoom stick turns vertical look into smooth zoom instead of tilt.
      if(Game.Controller.Held(ButtonZoomSmoothStick))
      {
         m_zoom -= lookDelta.Y;
         m_zoom = MathUtil.Clamp(m_zoom, 0.0f, 1.0f);
      }
      else
      {
         // PropLook stores radians in the same field, so this clamp also pulls a value carried
         // over from prop mode back into 0.01..0.95.
         m_tilt += lookDelta.Y;
         m_tilt = MathUtil.Clamp(m_tilt, MINTILT, MAXTILT);
      }

      // The overhead camera sits straight above the map position and looks down, with +Y as screen
      // up.
      m_cameraOver.Position = new Vector3
      {
         X = m_mapPosition.X,
         Y = m_mapPosition.Y,
         Z = m_mapPosition.Z + CameraOverDistance
      };

      m_cameraOver.LookAt(m_mapPosition, Vector3.UnitY);

      // Squaring tilt weights the vertical offset. The start value 0.48 gives Z 0.2304 against a
      // horizontal 0.7696, which after Normalize at pan π is about (0, -0.958, 0.287).
      float newTilt = m_tilt * m_tilt;
      float oppTilt = 1.0f - newTilt;

      Vector3 cameraPosRaise = new Vector3
      {
         X = (float)Math.Sin((double)m_pan) * oppTilt,
         Y = (float)Math.Cos((double)m_pan) * oppTilt,
         Z = newTilt
      };

      cameraPosRaise.Normalize();

      float zoomAmount = MaxZoom * m_zoom + MinZoom;

      // The overhead ortho height doubles while it fills the large window. At zoom 0.5 (zoomAmount
      // 15.5) it is 124 when large and 62 when small.
      if(m_overMoveMode)
      {
         m_cameraOver.OrthographicHeight = OrthoScale * 2.0f * zoomAmount;
      }
      else
      {
         m_cameraOver.OrthographicHeight = OrthoScale * 1.0f * zoomAmount;
      }

      if(BuildMode.Prop == BuilderMode)
      {
         float radius = m_propBuilder.SelectedProp.Bound.Radius;
         if(zoomAmount < radius)
         {
            zoomAmount = (radius - MinZoom) / (MaxZoom + MinZoom);
            m_zoom = zoomAmount;
            zoomAmount = MaxZoom * zoomAmount + MinZoom;
         }
      }

      // The offset has unit length here, so scaling puts the camera zoomAmount away from the map
      // position. X and Y are then made absolute, and Z is rebuilt from the terrain below.
      cameraPosRaise *= zoomAmount;

      cameraPosRaise.X += m_mapPosition.X;
      cameraPosRaise.Y += m_mapPosition.Y;

      Vector3 lookAt = m_mapPosition;
      // Base height is the ground under the camera plus 1, but never less than the look-at height,
      // so the camera is not placed below the point it watches.
      float terrainHeight = m_world.Terrain.GetSmoothHeight(cameraPosRaise.X, cameraPosRaise.Y) + 1;
      if(terrainHeight < lookAt.Z)
      {
         terrainHeight = lookAt.Z;
      }

      // The tilt-driven vertical offset is added on top of that base.
      float cameraPickedZ = cameraPosRaise.Z + terrainHeight;

      if(BuildMode.Terrain == BuilderMode)
      {
         // Blends the side camera's current height and the new height by frameTime * 5 (about
         // 0.083 at 60 fps), then floors the result at the ground again. The look-at height is
         // blended the same way against last frame's value.
         cameraPickedZ = MathUtil.Lerp(frameTime * 5.0f, m_cameraSide.Position.Z, cameraPickedZ);
         if(cameraPickedZ < terrainHeight)
         {
            cameraPickedZ = terrainHeight;
         }

         lookAt.Z = MathUtil.Lerp(frameTime * 5.0f, m_lastLookAtZ, lookAt.Z);
      }

      const float mapDimensions = 512.0f;
      // Limits the camera to ±512 on each axis. Z is replaced just below, so only X and Y are
      // affected here.
      MathUtil.Clamp(ref cameraPosRaise, -mapDimensions, mapDimensions, out cameraPosRaise);

      // The floor of 11 keeps the camera one unit above the water at WaterHeight 10.
      cameraPickedZ = MathUtil.Clamp(cameraPickedZ, 11, mapDimensions + zoomAmount);
      m_lastLookAtZ = lookAt.Z;

      cameraPosRaise.Z = cameraPickedZ;
      m_cameraSide.Position = cameraPosRaise;
      m_cameraSide.LookAt(lookAt, Vector3.UnitZ);
   }

   /// <summary>
   /// Prop-mode fly camera. The left stick moves the map position along and across the view
   /// direction, and look input turns and tilts. The camera sits zoomAmount behind the map
   /// position, looking along forward.
   /// </summary>
   private void PropLook(float frameTime)
   {
      // movement
      Vector2 analogL = Game.Controller.AnalogL;
      Vector2 analogDeltaL = Game.Controller.AnalogDeltaL;

      analogL.LengthSquared();

      // Same accumulating speed as MapMove, and it shares m_mapMoveAccel, so the built-up speed
      // carries across a mode switch.
      float analogLX2 = analogL.X * analogL.X;
      float analogLY2 = analogL.Y * analogL.Y;

      float deltaX = analogLX2 * analogLX2 * 50.0f * frameTime;
      float deltaY = analogLY2 * analogLY2 * 50.0f * frameTime;

      m_mapMoveAccel.X = MathUtil.Clamp(m_mapMoveAccel.X + deltaX, 10.0f, 250.0f * analogLX2);
      m_mapMoveAccel.Y = MathUtil.Clamp(m_mapMoveAccel.Y + deltaY, 10.0f, 250.0f * analogLY2);

      Vector2 lookDelta = Game.Controller.MouseAnalogR * frameTime;
      m_pan += lookDelta.X * MathHelper.Pi;

      float tilt = m_tilt;
      float freeLook = 0.0f;

      // With the zoom stick held, vertical look raises or lowers the position instead of tilting,
      // and tilt keeps its stored value.
      if(Game.Controller.Held(ButtonZoomSmoothStick))
      {
         freeLook += lookDelta.Y;
      }
      else
      {
         // Vertical look is scaled by π here, unlike CameraLook's unscaled tilt, because m_tilt is
         // in radians in this mode.
         tilt += lookDelta.Y * MathHelper.Pi;
         tilt = MathUtil.Clamp(tilt, FREELOOKMINTILT, FREELOOKMAXTILT);
         m_tilt = tilt;
      }

      float cosTilt = (float)Math.Cos((double)tilt);
      float sinTilt = (float)Math.Sin((double)tilt);

      float sinPan = (float)Math.Sin((double)m_pan);
      float cosPan = (float)Math.Cos((double)m_pan);

      // Spherical direction with tilt measured from +Z: tilt π/2 is level, and smaller tilts look
      // upward. At pan π and tilt π/2, forward is (0, -1, 0).
      Vector3 forward = new Vector3
      {
         X = sinPan * sinTilt,
         Y = cosPan * sinTilt,
         Z = cosTilt
      };

      forward.Normalize();

      // Horizontal perpendicular of forward. Normalize is needed because its length is sin(tilt).
      Vector3 side = new Vector3
      {
         X = -forward.Y,
         Y = forward.X,
         Z = 0.0f
      };
      side.Normalize();

      // Forward also has a Z part here, so pushing the stick climbs or descends along the view.
      Vector3 delta = m_mapPosition;
      delta -= side * (analogDeltaL.X * m_mapMoveAccel.X);
      delta -= forward * -(analogDeltaL.Y * m_mapMoveAccel.Y); // forward and back are backwards

      delta.Z += freeLook;
      
      // Averaging with the old position halves the step: new = old + offset / 2.
      delta = (m_mapPosition + delta) * 0.5f;

      m_mapPosition = delta;
      
      float zoomAmount = MaxZoom * m_zoom + MinZoom;

      // Places the camera zoomAmount back along forward, so the map position, where props are
      // placed, stays zoomAmount ahead of the lens. LookAt(forward + delta) aims along forward.
      delta -= zoomAmount * forward;

      m_cameraSide.Position = delta;
      m_cameraSide.LookAt(forward + delta, Vector3.UnitZ);
   }

   /// <summary>
   /// Feeds the prop builder the map position and camera orientation. It then handles prop
   /// selection, intensity, scale, place, delete and undo, and refreshes the fill bar.
   /// </summary>
   private void UpdatePropMode(RunTime runTime)
   {
      Vector3 eyeTowards = m_cameraSide.Direction;
      Vector3 eyeUp = m_cameraSide.Up;
      // Rebuilds an orthonormal frame: side comes from direction × up, then up is recomputed from
      // side × direction so it is exactly perpendicular before CreateRotation.
      Vector3 eyeSide = Vector3.Cross(eyeTowards, eyeUp);
      MathUtil.Normalize(ref eyeSide);
      eyeUp = Vector3.Cross(eyeSide, eyeTowards);

      m_propBuilder.Update(runTime, m_mapPosition, MathUtil.CreateRotation(ref eyeTowards, eyeUp));

      UpdatePropSelectedUI();

      // The || chain stops at the first UseButton call that returns true.
      if(Game.Controller.UseButton(ButtonPropPrev, 0.2f) ||
         Game.Controller.UseButton(ButtonPropPrev, 0.15f) ||
         Game.Controller.UseButton(ButtonPropPrev, 0.10f) ||
         Game.Controller.UseButton(ButtonPropPrev, 0.05f) ||
         Game.Controller.UseButton(ButtonPropPrev, 0.01f) ||
         Game.Controller.UseButton(ButtonPropPrev, 0.0f))
      {
         Game.Controller.VibrateButtonUse();
         m_propBuilder.PreviousProp();
         Game.Controller.TimeHeld(ButtonPropPrev);
      }
      if(Game.Controller.UseButton(ButtonPropNext, 0.2f) ||
         Game.Controller.UseButton(ButtonPropNext, 0.15f) ||
         Game.Controller.UseButton(ButtonPropNext, 0.10f) ||
         Game.Controller.UseButton(ButtonPropNext, 0.05f) ||
         Game.Controller.UseButton(ButtonPropNext, 0.01f) ||
         Game.Controller.UseButton(ButtonPropNext, 0.0f))
      {
         Game.Controller.VibrateButtonUse();
         m_propBuilder.NextProp();
         Game.Controller.TimeHeld(ButtonPropNext);
      }

      // With the left stick or zoom stick held, the triggers adjust intensity instead of scale.
      // The scroll wheel adjusts intensity in either case.
      bool intensityMode = Game.Controller.Held(Button.AnalogL) || Game.Controller.Held(ButtonZoomSmoothStick);

      if((intensityMode && Game.Controller.UseButton(ButtonPropRotateCW, 0.15f)) || Game.Controller.Held(Button.MouseScrollUp))
      {
         Game.Controller.VibrateButtonUse();
         m_propBuilder.IntesnityIncrement();
      }
      else if((intensityMode && Game.Controller.UseButton(ButtonPropRotateCCW, 0.15f)) || Game.Controller.Held(Button.MouseScrollDown))
      {
         Game.Controller.VibrateButtonUse();
         m_propBuilder.IntesnityDecrement();
      }

      if(!intensityMode)
      {
         if(Game.Controller.UseButton(ButtonPropRotateCW, 0.05f))
         {
            Game.Controller.VibrateButtonUse();
            // Grows all three axes by the same trigger-scaled amount, which is why
            // UpdatePropSelectedUI shows Scale.X alone.
            m_propBuilder.SelectedProp.Spatial.Scale += new Vector3(Game.Controller.TriggerR * 0.1f);
         }
         else if(Game.Controller.UseButton(ButtonPropRotateCCW, 0.05f))
         {
            Game.Controller.VibrateButtonUse();
            Vector3 progScale = m_propBuilder.SelectedProp.Spatial.Scale - new Vector3(Game.Controller.TriggerL * 0.1f);
            
            // A shrink is refused when the result's squared length would be 0.1 or less. From
            // (0.2, 0.2, 0.2), a full trigger would give (0.1, 0.1, 0.1) with 0.03, so it is
            // skipped.
            if(progScale.LengthSquared() > 0.1f)
            {
               m_propBuilder.SelectedProp.Spatial.Scale = progScale;
            }
         }
      }

      // Place, delete and undo are exclusive within a frame and are checked in that order.
      if(Game.Controller.UseButton(ButtonPropPlace,0.5f) || Game.Controller.UseButton(Button.MouseLB, 0.1f))
      {
         // Taken before PlaceProp, so terrain locking and the dust use the entity that was
         // selected at the press.
         PropEntity placedProp = m_propBuilder.SelectedProp;
         bool success = m_propBuilder.PlaceProp();
         if(success)
         {
            VibrateBuildAction();
            TerrainWorldUtility.PropLockAndColor(m_world.Terrain, m_world.TerrainGeometry, placedProp);
            
            // Dust size grows with the prop radius, with a minimum of 0.25: radius 1 gives 0.25
            // and radius 5 gives 0.5.
            float confettiScale = placedProp.Bound.Radius * 0.1f;
            if(confettiScale < 0.25f)
            {
               confettiScale = 0.25f;
            }
            m_world.Particles.CreateParticle(m_particleDust, placedProp.Spatial, confettiScale);
         }
         else
         {
            Game.Controller.VibrateFailAction();
         }
      }
      else if(Game.Controller.UseButton(ButtonPropDelete,0.1f) || Game.Controller.UseButton(Button.MouseRB, 0.1f))
      {
         // Vibrates before the lookup, so a failed delete gets both this vibration and the fail
         // vibration.
         VibrateDestroyAction();
         PropEntity deleteProp = m_propBuilder.DeleteClosestProp(ref m_mapPosition);
         if(deleteProp != null)
         {
            TerrainWorldUtility.PropDeleteUnlock(m_world.Terrain, m_world.TerrainGeometry, deleteProp);

            // Above 1 the value becomes 1 + s / 2. Radius 30 gives s = 3 and a final 2.5, while
            // radius 10 gives exactly 1.
            float confettiScale = deleteProp.Bound.Radius * 0.1f;
            if(confettiScale < 0.25f)
            {
               confettiScale = 0.25f;
            }
            else if(confettiScale > 1.0f)
            {
               confettiScale = 1.0f + confettiScale * 0.5f;
            }

            m_world.Particles.CreateParticle(m_particleExplosion, deleteProp.Spatial, confettiScale);
            m_world.Particles.CreateParticle(m_particleExplosionDust, deleteProp.Spatial, confettiScale);
            m_world.Particles.CreateParticle(m_particleExplosionConfetti, deleteProp.Spatial, confettiScale);
         }
         else
         {
            Game.Controller.VibrateFailAction();           
         }
      }
      else if(Game.Controller.UseButton(ButtonPropUndo,0.5f))
      {
         Game.Controller.VibrateButtonUse();
         m_propBuilder.UndoPropPlacement();
      }
      

      m_uiOverlay.UpdateFillBar(m_propBuilder.FillPercent());
   }

   /// <summary>
   /// Refreshes the selected prop's name, description, intensity and scale text, plus the selector
   /// pointer. It runs every prop-mode frame and once in the constructor.
   /// </summary>
   private void UpdatePropSelectedUI()
   {
      string name;
      string descr;

      m_propBuilder.GetPropData(out name, out descr);

      m_uiOverlay.UpdatePropSelectedText(ref name, ref descr, m_propBuilder.Intensity, m_propBuilder.SelectedProp.Spatial.Scale.X);
      m_uiOverlay.UpdatePropSelectedPointer(m_propBuilder.PropSelectPosition());
   }

   /// <summary>
   /// Applies at most one height tool (flatten, then raise, then lower) and one paint tool per
   /// frame at the map position. It also cycles the palette and rebuilds terrain geometry near the
   /// cursor if anything changed.
   /// </summary>
   private void UpdateTerrainMode(float frameTime)
   {
      bool flattenHeld = Game.Controller.Held(ButtonTerrainFlatten) || Game.Controller.Held(Button.MouseMB);

      bool modified = false;

      if(flattenHeld)
      {
         // The press frame samples the height under the cursor. Later held frames set the nearest
         // group to that sampled height.
         if(Game.Controller.Pushed(ButtonTerrainFlatten) || Game.Controller.Pushed(Button.MouseMB))
         {
            VibrateDestroyAction();
            m_flattenHeight = m_world.Terrain.GetSmoothHeight(m_mapPosition.X, m_mapPosition.Y);
         }
         else if(Game.Controller.UseButton(ButtonTerrainFlatten, 0.1f) || Game.Controller.UseButton(Button.MouseMB, 0.1f))
         {
            TerrainHeightAlterAnalysis(frameTime, ButtonTerrainFlatten);
            VibrateDestroyAction();
            m_world.Terrain.SetNearestGroupHeight(m_mapPosition.X, m_mapPosition.Y, m_flattenHeight, 0.5f, 0.0f);

            modified = true;
            if(m_terrainParticleTimer > 0.2f)
            {
               m_terrainParticleTimer = 0.0f;
            }
         }

      }
      else if(Game.Controller.Held(ButtonTerrainRaise) || Game.Controller.Held(Button.MouseLB))
      {
         if(Game.Controller.Pushed(ButtonTerrainRaise))
         {
            VibrateBuildAction();
         }
         TerrainHeightAlterAnalysis(frameTime, ButtonTerrainRaise);
         VibrateBuildAction();
         // Raises by 20 units per second of hold, about 0.33 per frame at 60 fps.
         m_world.Terrain.AlterClosestHeight(m_mapPosition.X, m_mapPosition.Y, frameTime * 20.0f, 0.0f);
         
         modified = true;
         // Only raising creates dust, at most once every 0.2 s by this timer.
         if(m_terrainParticleTimer > 0.2f)
         {
            m_world.Particles.CreateParticle(m_particleDust, m_mapPosition, new Quaternion(0,0,0,1));
            m_terrainParticleTimer = 0.0f;
         }
      }
      else if(Game.Controller.Held(ButtonTerrainLower) || Game.Controller.Held(Button.MouseRB))
      {
         if(Game.Controller.Pushed(ButtonTerrainLower))
         {
            VibrateDestroyAction();
         }
         TerrainHeightAlterAnalysis(frameTime, ButtonTerrainLower);
         VibrateDestroyAction();
         m_world.Terrain.AlterClosestHeight(m_mapPosition.X, m_mapPosition.Y, -frameTime * 20.0f, 0.0f);
         
         modified = true;
         if(m_terrainParticleTimer > 0.2f)
         {
            m_terrainParticleTimer = 0.0f;
         }

      }

      if(Game.Controller.UseButton(ButtonTerrainPaintPrev, 0.25f))
      {
         Game.Controller.VibrateButtonUse();
         // Going back from index 0 wraps to index 4. Going forward wraps to 0 once the index
         // reaches TerrainPalette.MAX.
         int iMode = (int)m_terrainPaletteSelect - 1;
         if(iMode < 0)
         {
            iMode = 4;
         }
         Terrain.TerrainPalette newMode = (Terrain.TerrainPalette)iMode;
         m_terrainPaletteSelect = newMode;
         m_uiOverlay.UpdateTerrainPalette(newMode);
      }
      else if(Game.Controller.UseButton(ButtonTerrainPaintNext, 0.25f))
      {
         Game.Controller.VibrateButtonUse();
         int iMode = (int)m_terrainPaletteSelect + 1;
         if(iMode >= (int)Terrain.TerrainPalette.MAX)
         {
            iMode = 0;
         }
         Terrain.TerrainPalette newMode = (Terrain.TerrainPalette)iMode;
         m_terrainPaletteSelect = newMode;
         m_uiOverlay.UpdateTerrainPalette(newMode);
      }

      if(Game.Controller.Held(ButtonTerrainPaint))
      {
         TerrainColorAlterAnalysis(frameTime, m_terrainPaletteSelect);

         VibrateApplyAction(Game.Controller.TriggerR * 0.2f);
         // The radius grows with the square of the trigger: half pull gives 4 and full pull gives
         // 16. Intensity is the trigger's delta times 4 times its value.
         float radius = Game.Controller.TriggerR * Game.Controller.TriggerR * 16.0f;
         float intensity = Game.Controller.TriggerDeltaR * 4.0f * Game.Controller.TriggerR;
         m_world.Terrain.PaintColor(m_terrainPaletteSelect, m_mapPosition.X,m_mapPosition.Y,radius, 0, intensity );

         modified = true;
         m_terrainCurrentCursor = m_terrainPaintBrush;

         if(m_terrainParticleTimer > 0.1f)
         {
            // Rock is the fallback particle for any palette other than grass, dirt or snow.
            Handle<ParticleType> paintParticle = m_particlePaintRock;
            if(Terrain.TerrainPalette.Grass == m_terrainPaletteSelect)
            {
               paintParticle = m_particlePaintGrass;
            }
            else if(Terrain.TerrainPalette.Dirt == m_terrainPaletteSelect)
            {
               paintParticle = m_particlePaintDirt;
            }
            else if(Terrain.TerrainPalette.Snow == m_terrainPaletteSelect)
            {
               paintParticle = m_particlePaintSnow;
            }
            m_world.Particles.CreateParticle(paintParticle, m_mapPosition, new Quaternion(0,0,0,1));
            m_terrainParticleTimer = 0.0f;
         }

      }
      else if(Game.Controller.Held(ButtonTerrainAutoPaint))
      {
         // Auto-painting passes TerrainPalette.MAX as the palette type.
         TerrainColorAlterAnalysis(frameTime, Terrain.TerrainPalette.MAX);

         VibrateApplyAction(Game.Controller.TriggerL * 0.2f);
         // The radius is linear in the trigger here, so half pull gives 8.
         float radius = Game.Controller.TriggerL * 16.0f;
         m_world.Terrain.AutoColor(m_mapPosition.X,m_mapPosition.Y,radius, 0 );

         modified = true;
         m_terrainCurrentCursor = m_terrainPaintBrush;

         if(m_terrainParticleTimer > 0.1f)
         {
            m_world.Particles.CreateParticle(m_particlePaintAuto, m_mapPosition, new Quaternion(0,0,0,1));
            m_terrainParticleTimer = 0.0f;
         }
      }
      else
      {
         // With no paint trigger held, the cursor returns to the arrow.
         m_terrainCurrentCursor = m_terrainCursorArrow;
      }

      // Counts up on every frame, so the first action after a pause creates its particle at once.
      m_terrainParticleTimer += frameTime;
      
      if(modified)
      {
         // Only the region around the map position is rebuilt, and only on frames with an edit.
         m_world.TerrainGeometry.Update(m_world.Terrain, m_mapPosition);
      }

      m_terrainCurrentCursor.Spatial.Position = m_mapPosition;
   }

   /// <summary>
   /// Counts held-edit time and wraps at 2 s. It shares its counter with TerrainColorAlterAnalysis,
   /// which wraps at 1 s.
   /// </summary>
   private void TerrainHeightAlterAnalysis(float frameTime, Button action)
   {
      m_terrainActionSecondsAccumulation += frameTime;
      if(m_terrainActionSecondsAccumulation > 2.0f)
      {
         m_terrainActionSecondsAccumulation = 0;
      }
   }

   private void TerrainColorAlterAnalysis(float frameTime, Terrain.TerrainPalette type)
   {
      m_terrainActionSecondsAccumulation += frameTime;
      if(m_terrainActionSecondsAccumulation > 1.0f)
      {
         m_terrainActionSecondsAccumulation = 0;
      }
   }

   /// <summary>
   /// Renders a prop shadow map from the sun, then both views using the sky color for fog and
   /// ambient light, then flushes lights, and finally draws the UI over a cleared depth buffer.
   /// </summary>
   public override void Draw(Renderer renderer, RunTime runTime)
   {
      renderer.Push(m_sun, true);
      // The shadow camera is updated from the side camera whether that view is large or small.
      m_sun.UpdateShadowCamera(m_cameraSide);

      // Shadow draws
      Camera shadowCam = m_sun.ShadowCamera;
      renderer.SetShadowRenderTarget();

      // Must clear to white because *of course* the white camera should have things as far away as they can.
      renderer.ClearScreen(Color.White);

      // Only prop entities are pushed into the shadow map.
      renderer.Push(m_world.PropWorld.PropEntities, shadowCam);
      renderer.FlushMeshesShadow();

      renderer.EndRenderTarget();

      // Color updates
      Vector3 skyColorFog = new Vector3(m_skyColor.X, m_skyColor.Y, m_skyColor.Z);
      Color skyColorScreen = new Color(m_skyColor);

      // Ambient light is 75% of the sky color: (0.675, 0.675, 0.75, 0.6).
      renderer.AmbientLight = m_skyColor * 0.75f;

      renderer.FogColor = skyColorFog;

      // Need "Depth" so Crayola effects work.
      renderer.DebugDisplay = true;

      // The large view is drawn first, through the post-process target. The small view is drawn
      // afterwards so it lands on top of the processed image.
      if(m_overMoveMode)
      {
         DrawOverhead(renderer, runTime, ref skyColorScreen, true);
         DrawSide(renderer, runTime, ref skyColorScreen, false);
      }
      else
      {
         DrawSide(renderer, runTime, ref skyColorScreen, true);
         DrawOverhead(renderer, runTime, ref skyColorScreen, false);
      }

      renderer.FlushMeshLightShaderComplete();
      renderer.FlushLights();

      // Render UI
      renderer.ClearDepth();
      // Depth is cleared first so scene geometry cannot hide the overlay.
      m_uiOverlay.Draw(renderer, runTime);
   }

   // POST-PROCESSING CAMERA BELOW

   private void DrawSide(Renderer renderer, RunTime runTime, ref Color clearColor, bool postProcess)
   {
      
      // Default backdrop
      if(postProcess)
      {
         // As the large view, the side view renders into the post-process target, which is fully
         // cleared to the sky color first.
         renderer.SetPostProcessTarget();
         renderer.ClearScreen(clearColor);
      }
      else // clear one sprite
      {
         // As the small view, only depth is cleared, and the eraser sprite paints the sky color
         // over the small window, leaving the large view visible around it.
         renderer.ClearDepth();
         m_eraserSprite.Tint = clearColor;
         m_eraserSprite.Depth = 1.0f;
         renderer.Push(m_eraserSprite);
         renderer.FlushSprites();
      }

      // Props and the current builder entity are flushed opaque first. Terrain, water and particle
      // meshes follow in one FlushMeshAll pass.
      renderer.FlushMeshSetup(m_cameraSide, true);
      renderer.FogDistance = m_cameraSide.Far;
      renderer.Push(m_world.PropWorld.PropEntities, m_cameraSide);

      // Draw Builder

      if(BuildMode.Prop == BuilderMode)
      {     
         renderer.Push(m_propBuilder.SelectedProp, m_cameraSide);
      }
      else if(BuildMode.Terrain == BuilderMode)
      {
         renderer.Push(m_terrainCurrentCursor, m_cameraSide);
      }

      renderer.FlushMeshOpaque(runTime.FrameTime, m_cameraSide, 200, true);

      //Draw Terrain
      renderer.Push(m_world.TerrainGeometry.Meshes, m_cameraSide);

      //Draw water
      renderer.Push(m_water, m_cameraSide);

      //Draw Mountain particles NOW
      renderer.Push(m_world.ParticleGeo.Meshes, m_cameraSide);
      
      renderer.FlushMeshAll(runTime.FrameTime, m_cameraSide, 40, false);

      if(postProcess)
      {
         renderer.EndRenderTarget();
         renderer.PostProcess();
      }

      renderer.DebugRenderShadowMap();
   }

   private void DrawOverhead(Renderer renderer, RunTime runTime, ref Color clearColor, bool clearScreen)
   {
      // Clears the screen only as the large view. As the small view, it draws straight over the
      // existing frame with no backdrop.
      if(clearScreen)
      {
         renderer.ClearScreen(clearColor);
      }

      renderer.FlushMeshSetup(m_cameraOver, false);
      // The fog distance is ten times the 800 far plane, which is 8000.
      renderer.FogDistance = m_cameraOver.Far * 10.0f;
      renderer.Push(m_world.PropWorld.PropEntities, m_cameraOver);
      
      // Draw Builder

      if(BuildMode.Prop == BuilderMode)
      {     
         renderer.Push(m_propBuilder.SelectedProp, m_cameraOver);
      }
      else if(BuildMode.Terrain == BuilderMode)
      {
         renderer.Push(m_terrainCurrentCursor, m_cameraOver);
      }

      renderer.FlushMeshOpaque(runTime.FrameTime, m_cameraOver, 100, false);
            
      //Draw Terrain
      renderer.Push(m_world.TerrainGeometry.Meshes, m_cameraOver);

      //Draw water
      renderer.Push(m_water, m_cameraOver);

      //Draw Mountain particles NOW
      renderer.Push(m_world.ParticleGeo.Meshes, m_cameraOver);

      renderer.FlushMeshAll(runTime.FrameTime, m_cameraOver, 40, false);
   }
}

} // namespace ProjectB
