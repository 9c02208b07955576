/*
 * Runs the game shell on the XNA/MonoGame Game loop. The constructor sets the window and back
 * buffer and creates the settings. Initialize shows a load screen and hands the heavy setup
 * (renderer, content managers, scenarios, saves) to a thread-pool worker. Update and Draw then
 * follow GameSettings.Status. Status moves from InitializingApplication to Unconfirmed when the
 * worker ends, and to Started once a master controller is found, possibly via RequestDevice.
 * Loading statuses set through QueueLoadScreenEvent return to Started when the load screen's
 * thread goes idle. Status is shared with the worker, and most manager properties stay null until
 * the worker has run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace ProjectB
{
    /// <summary>
    /// Owns every manager and exposes each one through a read-only property, so other code reaches
    /// shared services through this instance.
    /// </summary>
    public class GameManager : Game
    {
        private GraphicsDeviceManager m_graphics;

        private Renderer m_renderer;

        private StringManager m_stringManager;

        private ShaderManager m_shaderManager;
        private TextureManager m_textureManager;
        private FontManager m_fontManager;
        private MaterialManager m_materialManager;
        private ParticleManager m_particleManager;
        private PolytrailManager m_polytrailManager;
        private ModelManager m_modelManager;
        private PropManager m_propManager;
        private AssetManager m_assetManager;

        private BufferFactory m_bufferFactory;
        public GameSettings GameSettings
        {
            get;
            set;
        }

        private SoundManager m_soundManager;
        private ControllerInput m_masterController;
        private SaveFileManager m_saveFileManager;
        private ScenarioManager m_scenarioManager;
        private RunTime m_runTime;
        private LoadScreen m_loadScreen;
        /// <summary>
        /// Makes sure the menu world is built only on the first controller confirmation, not each
        /// time the status falls back to Unconfirmed.
        /// </summary>
        private bool m_initialGameStarted;
        public enum PresenceMode
        {
            Loading,
            Menu,
            Editor,
            Flying
        }
        public GameManager()
        {
            // Managers built with Content resolve their asset names relative to this folder.
            Content.RootDirectory = "Content";
            m_graphics = new GraphicsDeviceManager(this);
            // With vsync and fixed time step both off, Update and Draw run as often as possible
            // with variable frame times, which RunTime absorbs.
            bool enableVsync = false;
            bool fixedTimeStep = false;

            IsFixedTimeStep = fixedTimeStep;
            m_graphics.PreferredBackBufferHeight = 450;
            m_graphics.PreferredBackBufferWidth = 800;
            m_graphics.SynchronizeWithVerticalRetrace = enableVsync;
            m_graphics.PreferMultiSampling = true;
            m_graphics.PreferredDepthStencilFormat = DepthFormat.Depth24;

            // Starts from the preferred 800x450 size; ClientWindowSizeChanged replaces it with the
            // real back buffer size after any resize.
            m_standardViewport = new Viewport(0, 0, m_graphics.PreferredBackBufferWidth, m_graphics.PreferredBackBufferHeight);

            m_stringManager = new StringManager();

            m_runTime = new RunTime();

            GameSettings = new GameSettings();
            GameSettings.SoundVolume = 1.0f;
            GameSettings.MusicVolume = 0.5f;

            // Until the worker sets Unconfirmed, none of Update's status branches match, so only
            // the load screen is updated.
            GameSettings.Status = GameSettings.GameStatus.InitializingApplication;
            m_loadScreen = null;

            m_initialGameStarted = false;

            Window.AllowUserResizing = true;
            Window.ClientSizeChanged += new EventHandler<EventArgs>(ClientWindowSizeChanged);
        }

        /// <summary>
        /// Keeps StandardViewport in step with the back buffer, which input scaling in Update
        /// relies on.
        /// </summary>
        void ClientWindowSizeChanged(object sender, EventArgs e)
        {
            // get viewport updated before the next frame
            m_standardViewport = new Viewport(0, 0, GraphicsDevice.PresentationParameters.BackBufferWidth, 
                                              GraphicsDevice.PresentationParameters.BackBufferHeight);

            // The worker creates the renderer, so a resize can arrive while it is still null;
            // resize handling on the renderer is then skipped.
            if (Renderer != null)
            {
                // Fullscreen goes borderless, windowed mode gets its border back.
                Window.IsBorderless = GraphicsDeviceManager.IsFullScreen;

                Renderer.WindowBufferResize();
            }
        }

        public GraphicsDeviceManager GraphicsDeviceManager
        {
            get { return m_graphics; }
        }

        private Viewport m_standardViewport;
        public Viewport StandardViewport
        {
            get { return m_standardViewport; }
        }

        public StringManager Strings
        {
            get { return m_stringManager; }
        }

        public Renderer Renderer
        {
            get { return m_renderer; }
        }

        public ShaderManager Shaders
        {
            get { return m_shaderManager; }
        }

        public TextureManager Textures
        {
            get { return m_textureManager; }
        }

        public FontManager Fonts
        {
            get { return m_fontManager; }
        }

        public MaterialManager Materials
        {
            get { return m_materialManager; }
        }

        public ParticleManager Particles
        {
            get { return m_particleManager; }
        }

        public PolytrailManager Polytrails
        {
            get { return m_polytrailManager; }
        }

        public ModelManager Models
        {
            get { return m_modelManager; }
        }

        public PropManager Props
        {
            get { return m_propManager; }
        }

        public AssetManager Assets
        {
            get { return m_assetManager; }
        }


        public SaveFileManager GameSaves
        {
            get { return m_saveFileManager; }
        }

        public ScenarioManager Scenarios
        {
            get { return m_scenarioManager; }
        }
 
        public RunTime RunTime
        {
            get { return m_runTime; }
        }


        public BufferFactory Buffers
        {
            get { return m_bufferFactory; }
        }

        public SoundManager Sounds
        {
            get { return m_soundManager; }
        }

        public ControllerInput Controller
        {
            get { return m_masterController; }
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            m_masterController = new ControllerInput();
            // Seeds MathUtil's own generator from a fresh System.Random.
            MathUtil.RandSeed((uint)(new Random()).Next());

            GameSettings.Status = GameSettings.GameStatus.InitializingApplication;

            m_loadScreen = new LoadScreen(this);

            // draw load screen immediately.
            m_loadScreen.Update(m_runTime);
            m_loadScreen.Draw(this.Renderer, m_runTime);

            // Sizes the pool before queueing InitializeGame. Initialize returns without waiting
            // for it, and the only sign of completion is Status becoming Unconfirmed.
            System.Threading.ThreadPool.SetMaxThreads(40, 40);
            System.Threading.ThreadPool.SetMinThreads(40, 2);
            System.Threading.ThreadPool.QueueUserWorkItem(this.InitializeGame);


            try
            {
                // Any failure in base initialization ends the game instead of propagating.
                base.Initialize();
            }
            catch
            {
                this.Exit();
            }

            // Counter-clockwise faces are culled, so geometry must be wound clockwise to be
            // visible.
            RasterizerState rs = new RasterizerState();
            rs.CullMode = CullMode.CullCounterClockwiseFace;
            rs.DepthBias = 0.0f;
            rs.FillMode = FillMode.Solid;
            rs.MultiSampleAntiAlias = true; 
            GraphicsDevice.RasterizerState = rs;
        }


        /// <summary>
        /// Allows the game to load all of its content after initialization is complete.
        /// </summary>
        private void InitializeGame(Object empty)
        {
            // Runs on a pool thread. The buffer factory and renderer come first, and the content
            // managers share the single Content manager.
            m_bufferFactory = new BufferFactory(this.GraphicsDeviceManager);
            m_renderer = new Renderer(this);

            m_shaderManager = new ShaderManager(Content);
            m_textureManager = new TextureManager(Content);
            m_fontManager = new FontManager(Content);
            m_materialManager = new MaterialManager(Content);
            m_particleManager = new ParticleManager(Content);
            m_polytrailManager = new PolytrailManager(Content);
            m_modelManager = new ModelManager(Content);
            // PropManager and SoundManager both take the string table created in the constructor.
            m_propManager = new PropManager(m_stringManager, Content);
            m_soundManager = new SoundManager(m_stringManager);
            // AssetManager is created after the other managers and then loads the "asset_def"
            // definition through Content.
            m_assetManager = new AssetManager(this, Content);

            m_assetManager.Load("asset_def");

            m_scenarioManager = new ScenarioManager(this);
            m_saveFileManager = new SaveFileManager();

            // The status write stays last. Update touches Scenarios and GameSaves only once it
            // sees Unconfirmed, so both must already exist.
            System.GC.Collect();
            GameSettings.Status = GameSettings.GameStatus.Unconfirmed;
        }

        protected override void LoadContent()
        {
        }

        protected override void UnloadContent()
        {
            // Unloads in roughly the reverse of creation order. If any Unload throws, the rest are
            // skipped and the exception is discarded.
            try
            {
                Scenarios.Unload();
                Assets.Unload();
                Props.Unload();
                Models.Unload();
                Materials.Unload();
                Particles.Unload();
                Fonts.Unload();
                Textures.Unload();
                Shaders.Unload();
            }
            catch
            {
            }
        }




        /// <summary>
        /// Allows the game to run logic such as updating the world, 
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Timing is advanced first, so every later step this frame sees the same frame time.
            m_runTime.Update(gameTime, 0.06666f);

            bool acquireMouse = true;
            // When the guide is shown, input is cleared and a running game drops back to
            // Unconfirmed, so a master controller must be polled again.
            if (GuideIsVisible || !acquireMouse)
            {
                Controller.ResetState();
                IsMouseVisible = false;

                if (GameSettings.Status == GameSettings.GameStatus.Started)
                {
                    GameSettings.Status = GameSettings.GameStatus.Unconfirmed;
                }
            }
            else
            {
                bool isMouseVisible;
                Vector2 standardViewportSize = new Vector2(StandardViewport.Width, StandardViewport.Height);
                // Input is scaled against StandardViewport, and the controller decides whether the
                // mouse cursor is shown.
                Controller.Update(standardViewportSize, acquireMouse, IsActive, m_runTime.FrameTime, out isMouseVisible);
                IsMouseVisible = isMouseVisible;

                // alt-enter
                if (Controller.KeyState.IsKeyDown(Keys.LeftAlt) || Controller.KeyState.IsKeyDown(Keys.RightAlt))
                {
                    // Fullscreen toggles only while Alt and Enter are both down and UseButtonClick
                    // for Button.Start with 0.5f returns true.
                    if (Controller.KeyState.IsKeyDown(Keys.Enter) && Controller.UseButtonClick(Button.Start, 0.5f, true))
                    {
                        GraphicsDeviceManager.ToggleFullScreen();
                    }
                }
            }

            // Only one branch runs per frame, picked by the status at this point; a change made in
            // one branch is acted on next frame.
            if (GameSettings.Status == GameSettings.GameStatus.Started)
            {
                Scenarios.Update(m_runTime);
                Sounds.VolumeEffects = GameSettings.SoundVolume;
                Sounds.VolumeMusic = GameSettings.MusicVolume;
                Sounds.Update();
                
            }
            else if (GameSettings.Status == GameSettings.GameStatus.Unconfirmed)
            {
                // Waits until a controller claims master. Then a true from RequestSelector leads
                // to RequestDevice, and a false leads straight to Started.
                if (GuideIsVisible == false && Controller.PollForMasterController())
                {
                    if (m_initialGameStarted == false)
                    {
                        m_initialGameStarted = true;
                        Scenarios.MenuScreen.MakeNewWorld(RunTime, true);
                    }
                    GameSettings.Status = GameSaves.RequestSelector(this, Controller.Master) ? GameSettings.GameStatus.RequestDevice : GameSettings.GameStatus.Started;
                }
            }
            else if (GameSettings.Status == GameSettings.GameStatus.RequestDevice)
            {
                // GameSaves is pumped each frame until it reports itself inactive.
                GameSaves.Update();
                if(GameSaves.Active() == false)
                {
                    GameSettings.Status = GameSettings.GameStatus.Started;
                }
            }
            else if (GameSettings.Status == GameSettings.GameStatus.Loading
                  || GameSettings.Status == GameSettings.GameStatus.LoadingSave
                  || GameSettings.Status == GameSettings.GameStatus.WritingSave)
            {
                // check for finished file stuff
                if (m_loadScreen.ActiveThread == false)
                {
                    // The worker started by QueueLoadScreenEvent is done, so the load screen
                    // closes its mode before play resumes.
                    m_loadScreen.SwitchModeEnd(m_runTime);
                    GameSettings.Status = GameSettings.GameStatus.Started;
                }
            }
            
            // The load screen animates on the main thread only while its own worker is idle, so
            // the two never update it at once.
            if (GameSettings.Status != GameSettings.GameStatus.Started &&
                m_loadScreen.ActiveThread == false)
            {
                m_loadScreen.Update(m_runTime);
            }
        }

        /// <summary>
        /// Status is set before queueing, so the next Update takes the loading branch. The caller
        /// gets the lock from QueueAndLoop for coordinating with that work.
        /// </summary>
        public LightSpinLock QueueLoadScreenEvent(GameSettings.GameStatus status)
        {
            GameSettings.Status = status;
            LightSpinLock lockObj;
            m_loadScreen.QueueAndLoop(out lockObj);
            return lockObj;
        }

        public void SetPresence(PresenceMode presenceMode)
        {
        }

        public void ShowMarketplace()
        {
        }

        public bool FullScreen
        {
            get { return GraphicsDeviceManager.IsFullScreen; }
            // ToggleFullScreen flips the current mode, so it is called only when the requested
            // value differs.
            set
            {
                if (value != GraphicsDeviceManager.IsFullScreen)
                {
                    GraphicsDeviceManager.ToggleFullScreen();
                }
            }
        }

        /// <summary>
        /// Allows the game to draw itself.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            // draw game
            if (GameSettings.Status == GameSettings.GameStatus.Started)
            {
                // Scenarios draw only in Started; every other status shows the load screen.
                Scenarios.Draw(m_runTime);
            }
            else
            {
                // hack: wait for the load to finish
                while (m_loadScreen.ActiveThread)
                {
                    // Blocks the draw in 10 ms steps until the load screen's worker has finished,
                    // so the load screen is never drawn while that thread is running.
                    System.Threading.Thread.Sleep(10);
                }

                m_loadScreen.Draw(Renderer, m_runTime);
            }

            base.Draw(gameTime);
        }

        public Vector2 ViewportSize
        {
            get
            {
                // Reads the device's current viewport, which can differ from StandardViewport if
                // something sets a smaller viewport.
                return new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
            }
        }

        public bool GuideIsVisible
        {
            get
            {
                // Fixed at false; Update checks it before handling input and before polling for a
                // master controller.
                return false;
            }
        }

        public bool IsTrialMode
        {
            get
            {
                // Fixed at false for all callers.
                return false;
            }
        }
    }
}
