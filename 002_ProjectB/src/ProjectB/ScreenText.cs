/*
 * Holds the state needed to draw one piece of text with a sprite font: the text buffer, position,
 * tint, rotation, scale, flip effect, layer depth, alignment and a drop shadow. It neither draws
 * nor measures anything itself. TextSize and RecalculateSize are left for the drawing code, and
 * the Text and Font setters raise RecalculateSize so a new measurement is taken.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class ScreenText
    {
        public bool Cull;
        private Handle<SpriteFont> m_font;
        private StringBuilder m_text;

        private Vector2 m_position;
        private Color m_color;
        private float m_rotation;
        private Vector2 m_scale;
        private SpriteEffects m_effect;
        private float m_layerDepth;

        private bool m_proportional;
        private bool m_shadow;
        private Color m_colorShadow;

        public Justification Alignment;

        /// <summary>
        /// Nothing in this class writes TextSize after construction or clears RecalculateSize; both
        /// belong to the code that measures the text.
        /// </summary>
        public Vector2 TextSize;
        public bool RecalculateSize;

        /// <summary>
        /// Constructors chain down to the three-argument one. Leaving out the position gives
        /// Vector2.Zero, and leaving out the scale gives (1, 1).
        /// </summary>
        public ScreenText(Handle<SpriteFont> font) : this(font, Vector2.Zero) { }

        public ScreenText(
            Handle<SpriteFont> font,
            Vector2 position)
            : this(font, position, new Vector2(1)) { }

        public ScreenText(
            Handle<SpriteFont> font,
            Vector2 position,
            Vector2 scale)
        {
            // Defaults are a white tint, no rotation or flip, depth 0, proportional spacing, left
            // alignment, and a shadow in dark grey at half alpha.
            Cull = false;
            m_font = font;
            m_text = new StringBuilder("");
            m_position = position;
            m_color = Color.White;
            m_rotation = 0.0f;
            m_scale = scale;
            m_effect = SpriteEffects.None;
            m_layerDepth = 0.0f;
            m_proportional = true;
            m_shadow = true;
            m_colorShadow = new Color(0.1f, 0.1f, 0.1f, 0.5f);
            Alignment = Justification.Left;
            TextSize = Vector2.Zero;
            RecalculateSize = true;
        }

        /// <summary>
        /// Editing the returned StringBuilder in place does not raise RecalculateSize; only
        /// assigning a new builder does.
        /// </summary>
        public StringBuilder Text
        {
            get
            {
                return m_text;
            }

            set
            {
                m_text = value;
                RecalculateSize = true;
            }
        }

        public Handle<SpriteFont> Font
        {
            get
            {
                return m_font;
            }

            set
            {
                m_font = value;
                RecalculateSize = true;
            }
        }

        public Vector2 Position
        {
            get
            {
                return m_position;
            }

            set
            {
                m_position = value;
            }
        }

        public Color Tint
        {
            get
            {
                return m_color;
            }

            set
            {
                m_color = value;
            }
        }

        public Vector2 Scale
        {
            get
            {
                return m_scale;
            }

            set
            {
                // The incoming value is passed by reference through MathUtil.Max with 0.04 before
                // it is stored, so the stored scale is whatever that call leaves in value.
                MathUtil.Max(ref value, 0.04f);
                m_scale = value;
            }
        }

        public float Rotation
        {
            get
            {
                return m_rotation;
            }

            set
            {
                m_rotation = value;
            }
        }

        public SpriteEffects Effect
        {
            get
            {
                return m_effect;
            }

            set
            {
                m_effect = value;
            }
        }

        public float Depth
        {
            get
            {
                return m_layerDepth;
            }
            set
            {
                m_layerDepth = value;
            }
        }

        public bool Proportional
        {
            get
            {
                return m_proportional;
            }

            set
            {
                m_proportional = value;
            }
        }
        
        public bool Shadow
        {
            get
            {
                return m_shadow;
            }

            set
            {
                m_shadow = value;
            }
        }

        public Color ShadowColor
        {
            get
            {
                return m_colorShadow;
            }

            set
            {
                m_colorShadow = value;
            }
        }
    
        /// <summary>
        /// Left, Center and Right are read-only views of Alignment, and exactly one of them is true
        /// for each of the three defined values.
        /// </summary>
        public bool Left
        {
            get
            {
                return Alignment == Justification.Left;
            }
        }

        public bool Center
        {
            get
            {
                return Alignment == Justification.Centered;
            }
        }

        public bool Right
        {
            get
            {
                return Alignment == Justification.Right;
            }
        }

        /// <summary>
        /// Explicit values 0, 1 and 2 keep the numbering fixed even if the members are reordered.
        /// </summary>
        public enum Justification
        {
            Left = 0,
            Centered = 1,
            Right = 2
        }
    }
}
