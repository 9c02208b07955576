namespace ProjectB
{
    /// <summary>
    /// Starts play in a new world: at the first start and after the credits.
    /// </summary>
    public class MenuScreen
    {
        private GameManager m_game;

        public MenuScreen(GameManager game)
        {
            m_game = game;
        }

        public void MakeNewWorld(RunTime runTime, bool startFlying)
        {
            World world = m_game.Scenarios.World;

            // a new game puts the kite and the bird back at the start before the world is generated around them
            world.NewGame();
            world.Kite.ImportData(ref world.WorldData.KiteData);
            world.Bird.ImportData(ref world.WorldData.BirdData);
            world.GenerateNewWorld(m_game);

            // Without startFlying the world is rebuilt but no scene is requested, so the current
            // scene stays until the caller changes it.
            if (startFlying)
            {
                m_game.Scenarios.RequestScene(ScenarioManager.Scene.Game, runTime);
            }
        }
    }
}
