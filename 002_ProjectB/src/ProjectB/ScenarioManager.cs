/*
 * Owns the world and the two scenes that play in it, and switches between them. The current scene
 * is paused under a game overlay that the Start button opens. Update and Draw act on the scene
 * that CurrentScene names, and skip it until RequestScene has made it. The message overlay is
 * updated and drawn every frame, whatever the scene or overlay state.
 */
namespace ProjectB
{
    /// <summary>
    /// Owns the world, the scenes that play in it and the overlays above them.
    /// The scenes are made when first requested: their constructors read Game.Scenarios.World.
    /// </summary>
    public class ScenarioManager
    {
        public enum Scene
        {
            Game,
            WorldBuilder
        }

        private GameManager m_game;
        private Scenario[] m_scenes;
        private GameOverlay m_gameOverlay;
        private bool m_overlayActive;

        public ScenarioManager(GameManager game)
        {
            m_game = game;
            World = new World(game);
            MenuScreen = new MenuScreen(game);
            MessageOverlayRight = new MessageOverlay(game, false, 1.0f, true);
            m_gameOverlay = new GameOverlay(game, World);
            m_scenes = new Scenario[2];
            CurrentScene = Scene.Game;
        }

        public World World { get; private set; }

        public MenuScreen MenuScreen { get; private set; }

        public MessageOverlay MessageOverlayRight { get; private set; }

        public Scene CurrentScene { get; private set; }

        /// <summary>
        /// The overlay is closed first, then the outgoing scene ends, and then the incoming scene
        /// is made on first use and started. Requesting the scene that is already current ends it
        /// and starts it again. Before any request no scene exists, so nothing ends.
        /// </summary>
        public void RequestScene(Scene scene, RunTime runTime)
        {
            DeactivateOverlay(runTime);

            Scenario current = m_scenes[(int)CurrentScene];
            if (current != null)
            {
                current.SwitchModeEnd(runTime);
            }

            if (m_scenes[(int)scene] == null)
            {
                m_scenes[(int)scene] = (scene == Scene.Game) ? (Scenario)new FlyMode(m_game, World) : new WorldBuilder(m_game, World);
            }
            CurrentScene = scene;
            m_scenes[(int)scene].SwitchModeStart(runTime);
        }

        public void DeactivateOverlay(RunTime runTime)
        {
            if (m_overlayActive)
            {
                m_overlayActive = false;
                m_gameOverlay.SwitchModeEnd(runTime);
            }
        }

        public void Update(RunTime runTime)
        {
            Scenario scene = m_scenes[(int)CurrentScene];
            if (m_overlayActive)
            {
                // the scene is paused under the overlay, whose owner drives its play mode choice
                m_gameOverlay.UpdatePlayMode(runTime);
                // UpdatePlayMode can close the overlay, so the flag is read again before the
                // overlay gets its own update.
                if (m_overlayActive)
                {
                    m_gameOverlay.Update(runTime);
                }
            }
            else if (scene != null)
            {
                // On the frame the Start button opens the overlay, the scene gets no update.
                if (m_game.Controller.UseButton(Button.Start, 0.5f, true))
                {
                    m_overlayActive = true;
                    m_gameOverlay.SwitchModeStart(runTime);
                }
                else
                {
                    scene.Update(runTime);
                }
            }

            MessageOverlayRight.Update(runTime);
        }

        public void Draw(RunTime runTime)
        {
            Renderer renderer = m_game.Renderer;
            Scenario scene = m_scenes[(int)CurrentScene];
            // Drawing is layered: the scene first, the overlay over it, and the message overlay
            // last, on top of both.
            if (scene != null)
            {
                scene.Draw(renderer, runTime);
            }
            if (m_overlayActive)
            {
                m_gameOverlay.Draw(renderer, runTime);
            }
            MessageOverlayRight.Draw(renderer, runTime);
        }

        public void Unload()
        {
            RunTime runTime = m_game.RunTime;
            DeactivateOverlay(runTime);
            Scenario scene = m_scenes[(int)CurrentScene];
            if (scene != null)
            {
                scene.SwitchModeEnd(runTime);
            }
        }
    }
}
