/*
 * Draws a debug layer made of one screen sprite and a frame-rate readout. The constructor builds
 * both elements once. Update rewrites the readout text each frame, and Draw pushes every held
 * sprite and text to the renderer, then flushes.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class DebugOverlay : Scenario
    {
        /// <summary>
        /// Draw pushes everything in this list before anything in the text list.
        /// </summary>
        private List<ScreenSprite> m_screenSprites;
        private List<ScreenText> m_screenText;

        private ScreenText m_fpsMeter;
        /// <summary>
        /// Running average fed from the real frame time. It starts at zero, so the readout climbs
        /// toward the true rate over the first frames.
        /// </summary>
        private float m_averageFPS;

        public DebugOverlay(GameManager game)
            : base(game)
        {
            m_screenSprites = new List<ScreenSprite>();
            m_screenText = new List<ScreenText>();

            m_averageFPS = 0.0f;

            m_screenSprites.Add(new ScreenSprite(new Handle<Texture2D>("ui_titlesafedebug"), Vector2.Zero) { Scale = new Vector2(1.0f) });

            var fontHandle = new Handle<SpriteFont>("fnt_def");
            m_fpsMeter = new ScreenText(fontHandle, Vector2.Zero);
            m_fpsMeter.Tint = new Color(0.2f, 0.5f, 0.2f, 1.0f);
            m_fpsMeter.Scale = new Vector2(0.075f, 0.15f);
            m_screenText.Add(m_fpsMeter);
        }

        public override void SwitchModeStart(RunTime runTime)
        {
        }

        public override void SwitchModeEnd(RunTime runTime)
        {
        }

        public override void Update(RunTime runTime)
        {
            float frameTime = runTime.RealFrameTime;
            // Clamping to one millisecond keeps the divisions below finite and caps both readings
            // at 1000.
            if (frameTime < 0.001f)
            {
                frameTime = 0.001f;
            }

            float deltaTime = runTime.FrameTime;
            if (deltaTime < 0.001f)
            {
                deltaTime = 0.001f;
            }
            deltaTime = 1.0f / deltaTime;

            // Instant rate from the scaled frame time, truncated: 0.016 s gives 62.
            int fps = (int)deltaTime;

            // Each frame, the new average is half the old average plus half the new rate. An old
            // average of 60 at a 1/30 s frame gives 30 + 15 = 45.
            float avgFPS = m_averageFPS * (1.0f / 2.0f);
            avgFPS += (1.0f / frameTime) * (1.0f - (1.0f / 2.0f));
            m_averageFPS = avgFPS;
            int avgFPSInt = (int)avgFPS;

            // Clearing and appending reuses the same text object. The readout shows the average
            // first, then the instant rate.
            m_fpsMeter.Text.Length = 0;
            m_fpsMeter.Text.Append(avgFPSInt);
            m_fpsMeter.Text.Append(" - ");
            m_fpsMeter.Text.Append(fps);
        }

        public override void Draw(Renderer renderer, RunTime runTime)
        {
            foreach (var sprite in m_screenSprites)
            {
                renderer.Push(sprite);
            }

            foreach (var text in m_screenText)
            {
                renderer.Push(text);
            }

            renderer.FlushSprites();
        }
    }
}
