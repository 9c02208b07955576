using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Threading;

namespace ProjectB
{
    /// <summary>
    /// Load screen scene. Its Update can be driven by its own loop on a pool thread while the main
    /// thread is blocked loading.
    /// </summary>
    public class LoadScreen : Scenario
    {
        LightSpinLockPool m_loadLocks;
        bool m_activeThread;

        SpriteBatch m_spriteBatch;

        const float MaxSlideTime = 8.0f;
        /// <summary>
        /// Its length sets how many tip labels are built and bounds every tip index.
        /// </summary>
        readonly string[] Tips = new string[] {   
			"", "", ""
		};

        // Array of all possible loading screens that the beginning of the scene
        // can choose.
        List<Texture2D> m_slides;
        Texture2D m_vignetteSprite;
        int m_slidePreviousIndex;
        int m_slideCurrentIndex;
        Texture2D m_texLoadingText;
        Texture2D m_texReadyText;
        Texture2D m_texSavingText;
        Texture2D m_currentStatusTexture;

        float m_cycle;
        float m_pulse;
        float m_slideTime;
        float m_slideInterp;
        float m_slideLastVignetteAlpha;
        Deque<int> m_slideListPrevious;

        Texture2D m_texFadeIn;
        float m_timeSinceFade;
        bool m_fadeIn;

        // Texts to render to the screen.
        SpriteFont m_defaultFont;

        List<ScreenText> m_tipTexts;
        ScreenText m_tipNumberText;
        Deque<int> m_tipListPrevious;
        int m_tipCurrentIndex;
        int m_tipPreviousIndex;

        // The time since the text is switched between tips, unless either the 
        // previous or current tip has been displayed for more than 0.5 seconds,
        // their transparency does not animate during the fade to transition to 
        // the next  tip, so the transition only looks right if the text swap
        // occurs within the first 0.5s of the fade.
        float m_textSwitchTime;

        // Version text label
        ScreenText m_versionText;


        #region Initializers.

        public LoadScreen(GameManager game)
            : base(game)
        {
            m_loadLocks = new LightSpinLockPool();
            m_activeThread = false;

            m_spriteBatch = new SpriteBatch(game.GraphicsDevice);
            m_slidePreviousIndex = 0;
            m_slideCurrentIndex = 0;
            m_slides = new List<Texture2D>(10);
            m_slideTime = 0.0f;
            m_slideInterp = 1.0f;
            m_slideLastVignetteAlpha = 1.0f;

            m_slides.Add(game.Content.Load<Texture2D>("ui_load_slide_1"));
            m_slides.Add(game.Content.Load<Texture2D>("ui_load_slide_2"));
            // Slide history holds one fewer entry than there are slides.
            m_slideListPrevious = new Deque<int>(m_slides.Count - 1);

            m_vignetteSprite = game.Content.Load<Texture2D>("ui_load_slide_vingette");

            m_texLoadingText = game.Content.Load<Texture2D>("ui_loadingtext");
            m_texReadyText = game.Content.Load<Texture2D>("ui_readytext");
            m_texSavingText = game.Content.Load<Texture2D>("ui_loadingtext");
            m_currentStatusTexture = m_texLoadingText;

            m_pulse = 0;
            m_cycle = 0.5f;

            m_texFadeIn = game.Content.Load<Texture2D>("ui_blankwhite");
            m_timeSinceFade = 0;
            m_fadeIn = true;

            // Load the tip text.
            m_defaultFont = game.Content.Load<SpriteFont>("fnt_def");
            m_tipTexts = new List<ScreenText>(Tips.Length);

            for (int i = 0; i < Tips.Length; ++i)
            {
                // One label per tip, so changing tips only changes which label is drawn. Position
                // and size are fractions of the window: centred, 82% down, 80% wide, 8% high.
                ScreenText text = new ScreenText(new Handle<SpriteFont>(0u),
                                                 new Vector2(0.5f, 0.82f),
                                                 new Vector2(0.8f, 0.08f));
                text.Alignment = ScreenText.Justification.Centered;
                text.Tint = new Color(0.9f, 0.9f, 0.9f, 1.0f);
                text.ShadowColor = new Color(0.1f, 0.1f, 0.1f, 1.0f);
                text.Text.Length = 0;
                text.Text.Append(Tips[i]);

                m_tipTexts.Add(text);
            }

            // The tip number label
            ScreenText numLabel = new ScreenText(new Handle<SpriteFont>(0u),
                                         new Vector2(0.5f, 0.75f),
                                         new Vector2(0.2f, 0.05f));
            numLabel.Alignment = ScreenText.Justification.Centered;
            numLabel.Tint = new Color(0.9f, 0.9f, 0.9f, 1.0f);
            numLabel.ShadowColor = new Color(0.1f, 0.1f, 0.1f, 1.0f);
            numLabel.Text.Length = 0;
            m_tipNumberText = numLabel;

            // Construct the version text label
            ScreenText versionTextLabel = new ScreenText(new Handle<SpriteFont>(0u),
                                                         new Vector2(0.01f, 0.01f),
                                                         new Vector2(0.5f, 0.06f));

            // Add the version text of the game into its Text StringBuilder.
            versionTextLabel.Tint = new Color(0.0f, 0.9f, 0.0f, 0.5f);
            versionTextLabel.ShadowColor = new Color(0.1f, 0.1f, 0.1f, 0.1f);
            versionTextLabel.Text.Length = 0;
            versionTextLabel.Text.Append("Kite - Prototype v.19");
            m_versionText = versionTextLabel;

            // RandomTip's search stops only while at least one tip index is absent from this
            // history.
            m_tipListPrevious = new Deque<int>(m_tipTexts.Count - 1);
            m_tipCurrentIndex = 0;
            m_tipPreviousIndex = 0;
            m_textSwitchTime = 0.0f;
            // Must come last: it reads m_tipTexts and m_tipListPrevious, built above.
            RandomTip();
        }

        #endregion // Constructors.

        #region Threading.

        public bool ActiveThread { get { return m_activeThread; } }

        /// <summary>
        /// Thread safe method for the LoadScreen render loop threading.
        /// If a loop is not currently active, it starts one.
        /// Starts or joins a render loop to persist the window while blocking.
        /// Must be paired with a LightSpinLock.Release call, most safely with a
        /// using or similar scope.
        /// </summary>
        /// <param name="spinLock">The acquired lock used to release later.</param>
        public void QueueAndLoop(out LightSpinLock spinLock)
        {
            // Only the caller that finds no loop running queues one. Later callers just take a
            // lock, and the running loop keeps going while any lock is held.
            bool queueJob = !m_activeThread;
            m_activeThread = true;
            m_loadLocks.AquireLock(out spinLock);
            // Loop is queued only when a lock was actually obtained.
            if (spinLock != null)
            {
                if (queueJob)
                {
                    ThreadPool.QueueUserWorkItem(Loop);
                }
            }
        }

        /// <summary>
        /// Core loop for the LoadScreen that update all systems within the scene.
        /// Only run while the LoadScreen is the active scene.
        /// Runs while a lock is held.
        /// </summary>
        public void Loop(object nothing)
        {
            // The loop keeps its own RunTime and measures time from the wall clock.
            RunTime runTime = new RunTime();
            DateTime last = DateTime.Now;
            do
            {
                // Sleeping 1 ms each pass stops the loop from spinning a core at full speed.
                Thread.Sleep(1);

                DateTime now = DateTime.Now;
                TimeSpan diff = now.Subtract(last);
                float dt = (float)diff.TotalMilliseconds / 1000.0f;
                last = now;
                // Caps a step at 0.1 s, so a long stall does not jump slide timers and fades
                // forward. A 0.4 s stall advances them by only 0.1 s.
                if (dt > 0.1f) dt = 0.1f;

                runTime.Update(dt);
                Update(runTime);
            } while (m_loadLocks.IsHeld());

            // Reset the lock for safe destruction all time sensitive management.
            m_activeThread = false;
            m_loadLocks.Reset();
        }

        #endregion // Threading.

        #region Text and Slide Methods

        /// <summary>
        /// Selects a random tip from the choices available.
        /// If the tip has been shown recently, another tip will be randomly
        /// selected in its place.
        /// </summary>
        public void RandomTip()
        {
            int tipIndex = MathUtil.Rand(0, m_tipTexts.Count);

            bool reRoll = false;
            for (int i = 0; i < m_tipListPrevious.Count; ++i)
            {
                if (m_tipListPrevious.PeekFromFront(i) == tipIndex)
                {
                    reRoll = true;
                    break;
                }
            }
            // Walks forward with wrap-around to the first index not in the recent history, so only
            // the first pick is random.
            while (reRoll)
            {
                ++tipIndex;
                if (tipIndex >= m_tipTexts.Count)
                {
                    tipIndex = 0;
                }

                reRoll = false;
                for (int i = 0; i < m_tipListPrevious.Count; ++i)
                {
                    if (m_tipListPrevious.PeekFromFront(i) == tipIndex)
                    {
                        reRoll = true;
                        break;
                    }
                }
            }

            // The previous index is kept alongside the current one, so both are known when the tip
            // changes.
            m_tipPreviousIndex = m_tipCurrentIndex;
            m_tipCurrentIndex = tipIndex;
            UpdateTipText(tipIndex);
            m_tipListPrevious.PushBack(tipIndex);
        }

        /// <summary>
        /// Advance to the next tip.
        /// The tip is skipped if it was previously shown recently.
        /// </summary>
        public void NextTip()
        {
            // Steps exactly one tip forward, wrapping from the last tip to 0.
            int nextIndex = m_tipCurrentIndex + 1;
            if (nextIndex >= m_tipTexts.Count) nextIndex = 0;

            m_tipPreviousIndex = m_tipCurrentIndex;
            m_tipCurrentIndex = nextIndex;
            UpdateTipText(nextIndex);
            m_tipListPrevious.PushBack(nextIndex);
            // Restarts the 0.5 s window in which Update ignores left and right input.
            m_textSwitchTime = 0.0f;
        }

        /// <summary>
        /// Advances to the next Slide.
        /// </summary>
        public void NextSlide()
        {
            // Restarts the 8 s auto-advance and starts a new cross-fade from the previous slide.
            m_slideTime = 0.0f;
            m_slidePreviousIndex = m_slideCurrentIndex;
            ++m_slideCurrentIndex;
            if (m_slideCurrentIndex >= m_slides.Count)
            {
                m_slideCurrentIndex = 0;
            }
            m_slideListPrevious.PushBack(m_slideCurrentIndex);
            m_slideInterp = 0.0f;
        }

        /// <summary>
        /// Advance to the previous tip.
        /// The tip is skipped if it was previously shown recently.
        /// </summary>
        public void PrevTip()
        {
            // Steps one tip back, wrapping from 0 to the last tip.
            int prevIndex = m_tipCurrentIndex - 1;
            if (prevIndex < 0) prevIndex = m_tipTexts.Count - 1;

            m_tipPreviousIndex = m_tipCurrentIndex;
            m_tipCurrentIndex = prevIndex;
            UpdateTipText(prevIndex);
            m_tipListPrevious.PushBack(prevIndex);
            m_textSwitchTime = 0.0f;
        }

        /// <summary>
        /// Gets the Previous Slide.
        /// </summary>
        public void PrevSlide()
        {
            m_slideTime = 0.0f;
            m_slidePreviousIndex = m_slideCurrentIndex;
            --m_slideCurrentIndex;
            if (m_slideCurrentIndex < 0)
            {
                m_slideCurrentIndex = m_slides.Count - 1;
            }
            m_slideInterp = 0.0f;
            m_slideListPrevious.PushBack(m_slideCurrentIndex);
        }

        public void UpdateTipText(int tipIndex)
        {
            m_tipNumberText.Text.Length = 0;
            m_tipNumberText.Text.Append("Tip No.");
            // The displayed number is one-based, so index 0 shows "Tip No.1".
            m_tipNumberText.Text.Append(tipIndex+1);

            m_tipListPrevious.PushBack(tipIndex); // add tip to list of recently shown tips.

        }

        #endregion // Text and Slide Methods

        #region Scenario Overrides.

        /// <summary>
        /// Does nothing as there is no start logic here.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
        }

        // Forces the next slide once the current slide transition has finished.
        public override void SwitchModeEnd(RunTime runTime)
        {
            // Setting m_slideTime to exactly MaxSlideTime advances the slide on the next Update
            // with any positive frame time, e.g. 8.0 + 0.016 > 8.0. This is skipped while a
            // cross-fade is still running.
            if (m_slideInterp >= 1.0f)
            {
                m_slideTime = MaxSlideTime;
            }
        }

        #endregion // Scenario Overrides

        #region Render Methods

        public override void Update(RunTime runTime)
        {
            if ((Game.GameSettings.Status == GameSettings.GameStatus.InitializingApplication) ||
                (Game.GameSettings.Status == GameSettings.GameStatus.Loading))
            {
                m_currentStatusTexture = m_texLoadingText;
            }
            else if (Game.GameSettings.Status == GameSettings.GameStatus.Unconfirmed)
            {
                m_currentStatusTexture = m_texReadyText;
            }
            else if (Game.GameSettings.Status == GameSettings.GameStatus.WritingSave)
            {
                m_currentStatusTexture = m_texSavingText;
            }
            else // If for any reason the game status is set to other than the previously listed.
            {
                m_currentStatusTexture = m_texLoadingText;
            }

            // Every timer below advances by this one frame time.
            float frameTime = runTime.FrameTime;

            m_slideTime += frameTime;
            m_textSwitchTime += frameTime;

            // Order matters: auto-advance is checked first, then the cross-fade, and input is read
            // only when neither applies. So input is ignored during a cross-fade.
            if (m_slideTime > MaxSlideTime)
            {
                NextSlide();
                RandomTip();
            }
            else if (m_slideInterp < 1.0f)
            {
                // Rises by frame time, so a cross-fade lasts about 1 s. NextSlide and PrevSlide
                // reset it to 0.
                m_slideInterp += frameTime;
            }
            else if (Game.Controller.MasterConnected)
            {
                // Down
                if (GamePad.GetState(Game.Controller.Master).DPad.Down == ButtonState.Pressed ||
                    GamePad.GetState(Game.Controller.Master).ThumbSticks.Left.Y < -0.1f || 
                    GamePad.GetState(Game.Controller.Master).ThumbSticks.Right.Y < -0.1f ||
                    Keyboard.GetState().IsKeyDown(Keys.Down))
                {
                    PrevSlide();
                }
                // Left
                else if (GamePad.GetState(Game.Controller.Master).DPad.Left == ButtonState.Pressed ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Left.X < -0.1f ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Right.X < -0.1f ||
                        Keyboard.GetState().IsKeyDown(Keys.Left))
                {
                    if (m_textSwitchTime > 0.5f) // Only switch text if transition has not began.
                    {
                        PrevTip();
                    }
                }
                // Up
                else if (GamePad.GetState(Game.Controller.Master).DPad.Up == ButtonState.Pressed ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Left.Y > 0.1f ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Right.Y > 0.1f ||
                        Keyboard.GetState().IsKeyDown(Keys.Up))
                {
                    NextSlide();
                }
                // Right
                else if (GamePad.GetState(Game.Controller.Master).DPad.Right == ButtonState.Pressed ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Left.X > 0.1f ||
                        GamePad.GetState(Game.Controller.Master).ThumbSticks.Right.X > 0.1f ||
                        Keyboard.GetState().IsKeyDown(Keys.Right))
                {
                    if (m_textSwitchTime > 0.5f) // Only switch text if transition has not began.
                    {
                        NextTip();
                    }
                }
            }

            // Random flicker: the raw value is in 0..0.5, scaled by 0.5..1 from the pulse.
            float vignetteAlpha = MathUtil.Rand(0.0f, 1.0f);

            vignetteAlpha = (vignetteAlpha * 0.5f) * (m_pulse * 0.5f + 0.5f);

            // Exponential smoothing with weight frameTime*3. At 60 fps that is 0.05 new and 0.95
            // old. The loop's 0.1 s cap keeps the weight at or below 0.3.
            vignetteAlpha = vignetteAlpha * frameTime * 3.0f + m_slideLastVignetteAlpha * (1 - frameTime * 3.0f);

            m_slideLastVignetteAlpha = vignetteAlpha;

            // The pulse makes one 0-to-1 pass every 2 s.
            m_pulse += frameTime * 0.5f;
            m_pulse = MathUtil.Cycle(m_pulse, 0.0f, 1.0f);

            m_cycle += frameTime * 0.250f;
            m_cycle = MathUtil.Cycle(m_cycle, 0.0f, 1.0f);

            // The fade timer stops once it passes 2 s, after which the white overlay is no longer
            // drawn.
            if (m_fadeIn)
            {
                if (m_timeSinceFade < 2.0f)
                {
                    m_timeSinceFade += frameTime;
                }
                else
                {
                    m_fadeIn = false;
                }
            }
        }

        /// <summary>
        /// With FrontToBack and no depth buffer, lower depth draws first. The current slide at 0.99
        /// therefore lands over the previous one at 0.98.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            // Draw the backgroud images.
            m_spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.NonPremultiplied,
                               SamplerState.AnisotropicClamp, DepthStencilState.None,
                               RasterizerState.CullNone);

            Vector2 pos = new Vector2(0.0f);
            Vector2 scale = new Vector2(1.0f);
            Vector2 origin = new Vector2(0.0f);

            // Near the end of the cross-fade, the current slide is drawn opaque on its own.
            if (m_slideInterp < 0.99f) // Minor round off for floating point drift.
            {
                // Fully opaque underlay; only the slide drawn over it fades.
                DrawSprite(Game, m_spriteBatch, m_slides[m_slidePreviousIndex], pos, scale, origin, 0.0f, 0.98f, Color.White);

                // Alpha is the interpolation value squared, so the new slide eases in: at 0.5 it
                // is 0.25.
                DrawSprite(Game, m_spriteBatch, m_slides[m_slideCurrentIndex], pos, scale, origin, 0.0f, 0.99f, new Color(1.0f, 1.0f, 1.01f, m_slideInterp * m_slideInterp)); // 1.01f to make the vingette around the edges of the screen more pronounced.
            }
            else
            {
                DrawSprite(Game, m_spriteBatch, m_slides[m_slideCurrentIndex], pos, scale, origin, 0.0f, 0.99f, Color.White);
            }
            m_spriteBatch.End();

            // Draw the the vignette.
            m_spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.Additive,
                SamplerState.LinearWrap, DepthStencilState.None,
                RasterizerState.CullNone);
            // The smoothed value both shifts and grows the vignette, keeping it centred. At 0.4 it
            // is drawn at -0.2 with scale 1.4. Additive blend only brightens.
            DrawSprite(Game, m_spriteBatch, m_vignetteSprite, pos - new Vector2(m_slideLastVignetteAlpha * 0.5f), scale + new Vector2(m_slideLastVignetteAlpha), origin, 0.0f, 0.97f, Color.White);
            m_spriteBatch.End();

            // Draw the loading in lower right corner above the background.
            m_spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.NonPremultiplied,
                               SamplerState.AnisotropicClamp, DepthStencilState.None,
                               RasterizerState.CullNone);
            pos.X = 0.82f;
            pos.Y = 0.8f;
            // The highlight copy grows and shrinks with the pulse.
            scale.X = MathUtil.Lerp(m_pulse, 0.10f, 0.13f);
            scale.Y = MathUtil.Lerp(m_pulse, 0.05f, 0.07f);
            origin.X = 0.5f;
            origin.Y = 0.5f;
            // Alpha (1-p)*p peaks at 0.25 when p is 0.5 and is 0 at both ends, so the wrap from 1
            // back to 0 shows no jump.
            Color highlight = new Color(1.0f, 1.0f, 1.0f, (1.0f - m_pulse) * m_pulse);
            DrawSprite(Game, m_spriteBatch, m_currentStatusTexture, pos, scale, origin, 0.0f, 0.249f, highlight);

            // Fixed-size base label drawn under the pulsing highlight.
            scale.X = 0.10f;
            scale.Y = 0.05f;
            DrawSprite(Game, m_spriteBatch, m_currentStatusTexture, pos, scale, origin, 0.0f, 0.250f, Color.White);
            if (m_fadeIn)
            {
                // Fade in, over time (which decreases on it's own) where at 1 full opacity of the white texture is reached.
                float fadeAmount = (2.0f - m_timeSinceFade) * 0.5f;
                pos.X = 0.0f;
                pos.Y = 0.0f;
                scale.X = 1.0f;
                scale.Y = 1.0f;
                origin.X = 0.0f;
                origin.Y = 0.0f;
		DrawSprite(Game, m_spriteBatch, m_texFadeIn, pos, scale, origin, 0.0f, 0.0f, new Color(1.0f, 1.0f, 1.0f, fadeAmount * fadeAmount));
            }
            m_spriteBatch.End();

            m_spriteBatch.Begin(SpriteSortMode.FrontToBack, BlendState.NonPremultiplied,
                               SamplerState.AnisotropicClamp, DepthStencilState.None,
                               RasterizerState.CullNone);
            // Only the current tip's label is drawn.
            DrawText(Game, m_spriteBatch, m_defaultFont, m_tipTexts[m_tipCurrentIndex]);
            DrawText(Game, m_spriteBatch, m_defaultFont, m_versionText);
            m_spriteBatch.End();
        }

        /// <summary>
        /// Takes a texture with normalized screen coordinates.
        /// Converts values that would be normally passed in to batch.Draw into
        /// acutal window coordinates prior to drawing, stretching the texture
        /// so that a scale of one covers the full width and height of the window.
        /// </summary>
        /// <param name="tex">The texture we wish to draw.</param>
        /// <param name="pos">The position in normalized screen coordinates.</param>
        /// <param name="scale">The scale in normalized screen size.</param>
        /// <param name="origin">The origin mapped from the top left corner.</param>
        /// <param name="rot">The rotation from the origin point.</param>
        /// <param name="depth">The linear depth (1 - 0) to draw the image.</param>
        /// <param name="color">The mask color of the image.</param>
        static void DrawSprite(GameManager game, SpriteBatch batch, Texture2D tex,
                               Vector2 pos, Vector2 scale, Vector2 origin,
                               float rot, float depth, Color color)
        {
            // Scales are converted from screen fractions to pixels. On a 1280-wide viewport with a
            // 640-wide texture, a scale of 1 becomes 2.0.
            float w = game.ViewportSize.X;
            float h = game.ViewportSize.Y;
            float wS = w / tex.Width;
            float hS = h / tex.Height;

            // Push position.
            pos.X *= w;
            pos.Y *= h;

            // Ratio of backing screen to the tex drawn.
            scale.X *= wS;
            scale.Y *= hS;

            // Up-scale origin to texture.
            origin.X *= tex.Width;
            origin.Y *= tex.Height;

            batch.Draw(tex, pos, null, color, rot, origin, scale, SpriteEffects.None, depth);
        }

        /// <summary>
        /// Converts normalized screen coordinates to windows coordinates based
        /// on the up-scale, and on whether it is proportional, to keep the letters
        /// the correct size based on the vertical limit.
        /// Handles justification as well (left, center, right of alignment).
        /// </summary>
        /// <param name="st">The screen text to be rendered.</param>
        static void DrawText(GameManager game, SpriteBatch batch, SpriteFont font,
                             ScreenText st)
        {
            bool proportional = st.Proportional;
            StringBuilder text = st.Text;
            Vector2 textSize;
            // The text is re-measured only when RecalculateSize is set. Otherwise the stored size
            // is used even if Text has changed.
            if (st.RecalculateSize)
            {
                textSize = font.MeasureString(text);
                st.TextSize = textSize;
            }
            else
            {
                textSize = st.TextSize;
            }

            Vector2 windowSize = game.ViewportSize;
            Vector2 dscale = st.Scale * windowSize;
            // Scale that fits the text to its box. Example: a 0.8×0.08 box on 1280×720 is
            // 1024×57.6 pixels; 512×32 text gives (2, 1.8).
            Vector2 unitScale = dscale / textSize;

            // Proportional text takes the smaller scale for X only, so glyphs are not stretched
            // wide. Y is never reduced to match X.
            if (proportional &&
                unitScale.X > unitScale.Y)
            {
                unitScale.X = unitScale.Y;
            }

            Vector2 origin;

            // The origin is in unscaled text units, as DrawString expects.
            if (st.Center)
            {
                origin.X = textSize.X * 0.5f;
                origin.Y = textSize.Y * 0.5f;

            }
            else if (st.Right)
            {
                origin.X = textSize.X;
                origin.Y = 0.0f;
            }
            else
            {
                origin.X = 0.0f;
                origin.Y = 0.0f;
            }

            Vector2 dpos = st.Position * windowSize;

            if (st.Shadow)
            {
                Color color = st.ShadowColor;
		// The shadow takes the tint's alpha, so fading the text fades its shadow with it.
		color.A = st.Tint.A;
                // Offset is 1 window pixel right and down, whatever the scale.
                Vector2 offset = new Vector2() { X = 1.0f, Y = 1.0f };
                batch.DrawString(font, text, dpos+offset, color, st.Rotation, origin,
                                 unitScale, st.Effect, st.Depth+0.0002f);
            }

            batch.DrawString(font, text, dpos, st.Tint, st.Rotation, origin,
                             unitScale, st.Effect, st.Depth);
        }

        #endregion // Render Methods
    }
}
