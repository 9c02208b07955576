/*
 * Abstract base for per-frame game modes: keeps the GameManager and Paused and Hidden flags,
 * leaving update, draw and mode-switch start and end hooks to subclasses.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public abstract class Scenario
    {
        private GameManager m_game;
        private bool m_paused;
        private bool m_hidden;

        public GameManager Game
        { get { return m_game; } }

        public bool Paused
        {
            get { return m_paused; }
            set { m_paused = value; }
        }

        public bool Hidden
        {
            get { return m_hidden; }
            set { m_hidden = value; }
        }


        public abstract void Update(RunTime runTime);
        public abstract void Draw(Renderer renderer, RunTime runTime);

        public abstract void SwitchModeStart(RunTime runTime);
        public abstract void SwitchModeEnd(RunTime runTime);

        public Scenario(GameManager game)
        {
            m_game      = game;
            // A new scenario starts paused and hidden until something changes these flags.
            m_paused    = true;
            m_hidden    = true;
        }       
    }   
}
