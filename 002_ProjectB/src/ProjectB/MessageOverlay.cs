/*
 * Shows timed text messages, each with an optional background bar, stacked in a column that fades
 * and slides as messages expire. The constructor builds a fixed pool of fifteen Message objects,
 * and AddMessage recycles the pooled entry with the least time left. Update counts down every
 * active entry and sets its fade, then sorts the survivors by remaining time into
 * m_activeMessageList and lays them out. Draw pushes that list to the renderer. Because Draw sees
 * only what the last Update collected, a newly added message appears after the next Update.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Used to display messages on the screen in a queue
    /// </summary>
    public class MessageOverlay : Scenario
    {
        /// <summary>
        /// Pooled entry whose Time is the seconds left. Time keeps its last positive value after
        /// the entry goes inactive, so expired entries usually hold the lowest Time and are reused
        /// first. Color is the text RGB; alpha is derived from Time.
        /// </summary>
        private class Message
        {
            public bool Active;
            public ScreenSprite Sprite;
            public ScreenText Text;
            public bool TwoLines;
            public float Time;
            public Vector3 Color;
        }

        private class MessageImportanceCompararer : IComparer<Message>
        {
            /// <summary>
            /// Orders by ascending Time, so the entry closest to expiry comes first. It never
            /// returns 0, so entries with equal Time have no defined order after the sort.
            /// </summary>
            public int Compare(Message x, Message y)
            {
                int result = 1;

                if (x.Time < y.Time)
                {
                    result = -1;
                }

                return result;
            }
        }

        /// <summary>
        /// Messages stay fully opaque until their last 2 seconds and then fade linearly. The same
        /// window decides when the stack starts sliding.
        /// </summary>
        private const float MaxFadeTime = 2;
        private const float MaxFadeTimeInv = 1f / MaxFadeTime;
        /// <summary>
        /// Slack that lets a slide continue while the first message's Time is within 0.1 of the
        /// remaining scroll time.
        /// </summary>
        private const float Margin = 0.1f;
        private const float MessageBarLength = 0.4f;
        private const float MessageBarWidth = 0.1f;
        private const int MaxMessages = 15;

        private Message[] m_screenMessages;
        private List<Message> m_activeMessageList;
        private MessageImportanceCompararer m_msgComparer;

        private bool m_scrolling;
        /// <summary>
        /// m_scrollTime counts down from the first message's Time when the slide began.
        /// m_scrollTimeInv is one over that starting value, so their product runs from 1 down to 0.
        /// </summary>
        private float m_scrollTime;
        private float m_scrollTimeInv;

        /// <summary>
        /// Half of MessageBarScale, so adding it to a bar's position lands centered text at the
        /// bar's middle.
        /// </summary>
        private readonly Vector2 MessageBarMiddle = new Vector2(0.2f, 0.05f);
        private readonly Vector2 MessageBarScale = new Vector2(0.4f, 0.1f);

        private readonly Vector2 DoubleLineScale = new Vector2(0.4f, 0.1f);
        private readonly Vector2 SingleLineScale = new Vector2(0.4f, 0.05f);

        private readonly Vector3 FontColor = new Vector3(1, 0.9f, 0.5f);

        private bool m_leftAlign;
        private float m_scale;
        private bool m_showBackground;

        public MessageOverlay(GameManager game, bool leftAlign, float scale, bool showBackground)
            : base(game)
        {
            m_leftAlign = leftAlign;
            m_scale = scale;
            m_showBackground = showBackground;
            m_screenMessages = new Message[MaxMessages];
            m_activeMessageList = new List<Message>(MaxMessages);
            m_msgComparer = new MessageImportanceCompararer();
            m_scrolling = false;
            m_scrollTime = 0;
            m_scrollTimeInv = 0;

            var font = new Handle<SpriteFont>("fnt_teen_small");
            var messageBarBg = new Handle<Texture2D>("ui_messagewindow");

            // Every pooled sprite and text starts at the bar size for this scale. AddMessage later
            // replaces the text scale for each message.
            Vector2 barScale = MessageBarScale * scale;

            for (int i = 0; i < MaxMessages; i++)
            {
                m_screenMessages[i] = MakeMessage(messageBarBg, font, ref barScale);
            }
        }

        private Message MakeMessage(Handle<Texture2D> bg, Handle<SpriteFont> font, ref Vector2 scale)
        {
            ScreenSprite sprite = new ScreenSprite(bg, Vector2.Zero, scale);

            Message message = new Message();

            message.Sprite = sprite;
            message.Text = new ScreenText(font, Vector2.Zero, scale);
            message.Text.Alignment = ScreenText.Justification.Centered;

            return message;
        }

        public override void SwitchModeStart(RunTime runTime) { }
        public override void SwitchModeEnd(RunTime runTime) { }

        public void AddMessage(string str1)
        {
            AddMessage(str1, null);
        }

        public void AddMessage(string str1, string str2)
        {
            AddMessage(str1, str2, 5, FontColor);
        }
         
        /// <summary>
        /// Picks the entry with the smallest Time, and a tie keeps the earliest index. If every
        /// Time is 1000 or more, the first entry is reused. The chosen entry is overwritten even if
        /// it is still showing.
        /// </summary>
        public void AddMessage(string str1, string str2, float time, Vector3 color)
        {
            float lowestTime = 1000;
            Message tempMessage = m_screenMessages[0];

            int max = m_screenMessages.Length;
            for (int i = 0; i < max; i++)
            {
                if (lowestTime > m_screenMessages[i].Time)
                {
                    tempMessage = m_screenMessages[i];
                    lowestTime = tempMessage.Time;
                }
            }

            tempMessage.Active = true;
            tempMessage.Time = time;
            tempMessage.Color = color;

            if (str2 != null)
            {
                tempMessage.Text.Scale = DoubleLineScale * m_scale;
                // Clears and refills the existing StringBuilder in place, putting str1 and str2 on
                // separate lines.
                var builder = tempMessage.Text.Text;
                builder.Length = 0;
                builder.AppendLine(str1);
                builder.Append(str2);
                tempMessage.TwoLines = true;
            }
            else
            {
                tempMessage.Text.Scale = SingleLineScale * m_scale;
                var builder = tempMessage.Text.Text;
                builder.Length = 0;
                builder.Append(str1);
                tempMessage.TwoLines = false;
            }
        }

        public override void Update(RunTime runTime)
        {
            float delta = runTime.FrameTime;
            int maxCount = m_screenMessages.Length;
            m_activeMessageList.Clear();

            //Fade out
            for (int i = 0; i < maxCount; i++)
            {
                Message temp = m_screenMessages[i];

                if (temp.Active)
                {
                    float newTime = temp.Time - delta;

                    if (newTime > 0)
                    {
                        // Alpha is the remaining time divided by 2, capped at 1. For example, 1.5
                        // s left gives 0.75 and 5 s left gives 1.
                        float alpha = newTime * MaxFadeTimeInv;
                        if (alpha > 1.0f)
                        {
                            alpha = 1.0f;
                        }

                        temp.Time = newTime;

                        Color textColor = new Color(temp.Color.X, temp.Color.Y, temp.Color.Z, alpha);
                        Color spriteColor = new Color(1f, 1f, 1f, alpha);

                        temp.Text.Tint = textColor;
                        temp.Sprite.Tint = spriteColor;

                        m_activeMessageList.Add(temp);
                    }
                    else
                    {
                        // An entry whose time has run out is dropped without writing the new Time
                        // back.
                        temp.Active = false;
                    }
                }
            }

            m_activeMessageList.Sort(m_msgComparer);
            maxCount = m_activeMessageList.Count;
            if (maxCount > 0)
            {
                // Move up all the latest messages if the one on the bottom is dying out
                Message temp = m_activeMessageList[0];

                float newScrollTime = m_scrollTime - delta;
                // With no slide in progress, the first row sits one two-line row height (including
                // its gap) from the top.
                float moveAmount = 1f;

                if (m_scrolling)
                {
                    // The slide continues only while the scroll clock is not below zero and the
                    // first message's Time is within Margin of that clock. A first message with
                    // noticeably more time left ends the slide.
                    if (newScrollTime >= 0 && temp.Time - Margin <= newScrollTime)
                    {
                        m_scrollTime = newScrollTime;
                        moveAmount = newScrollTime * m_scrollTimeInv;
                    }
                    else
                    {
                        m_scrolling = false;
                    }
                }
                else
                {
                    // A slide starts once the first message enters its 2-second fade. A message
                    // with 0.01 s or less left is skipped, which keeps the inverse from becoming
                    // huge.
                    if (temp.Time <= MaxFadeTime && temp.Time > 0.01f)
                    {
                        m_scrolling = true;
                        m_scrollTime = temp.Time;
                        m_scrollTimeInv = 1 / temp.Time;
                    }
                }
                
                float x;
                if (m_leftAlign)
                {
                    x = 0.1f;
                }
                else
                {
                    // Right-aligned bars end at x = 0.9. For example, scale 1 gives x = 0.5 for a
                    // bar 0.4 wide.
                    x = 0.9f - MessageBarLength * m_scale;
                }

                Vector2 bigScale = DoubleLineScale * m_scale;
                Vector2 smallScale = SingleLineScale * m_scale;

                // Row height includes a 0.01 gap; at scale 1 this is 0.11 for two-line rows and
                // 0.06 for one-line rows.
                float bigScaleY = DoubleLineScale.Y * m_scale + 0.01f;
                float smallScaleY = SingleLineScale.Y * m_scale + 0.01f;

                Vector2 textOffset = MessageBarMiddle * m_scale;
                Vector2 singleLineTextOffset = textOffset;
                singleLineTextOffset.Y *= 0.5f;

                // During a slide the first row's Y shrinks from one two-line row height toward 0.
                // At scale 1, halfway through a slide puts it at 0.055.
                Vector2 currentPos = new Vector2(x, bigScaleY * moveAmount);
                for (int i = 0; i < maxCount; i++)
                {
                    temp = m_activeMessageList[i];
                    temp.Sprite.Position = currentPos;
                    if (temp.TwoLines)
                    {
                        temp.Text.Position = currentPos + textOffset;
                        temp.Sprite.Scale = bigScale;
                        currentPos.Y += bigScaleY;
                    }
                    else
                    {
                        temp.Text.Position = currentPos + singleLineTextOffset;
                        temp.Sprite.Scale = smallScale;
                        currentPos.Y += smallScaleY;
                    }
                }
            }
        }

        public override void Draw(Renderer renderer, RunTime runTime)
        {
            int maxCount = m_activeMessageList.Count;
            for (int i = 0; i < maxCount; i++)
            {
                Message temp = m_activeMessageList[i];

                // The background bar is optional, and each bar is pushed ahead of its text.
                if (m_showBackground)
                {
                    renderer.Push(temp.Sprite);
                }

                renderer.Push(temp.Text);
            }

            renderer.FlushSprites();
        }
    }
}
