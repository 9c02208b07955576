using Microsoft.Xna.Framework;          // For Color, Rect, Vector, etc.
using Microsoft.Xna.Framework.Graphics; // For Texture2D, SpriteBatch, etc.

namespace ProjectB
{
    /// <summary>
    /// Provides functions to facilitate drawing textured quads in 2D.
    /// </summary>
    public class ScreenSprite
    {
        private Handle<Texture2D> m_texture;
        private Vector2 m_position;
        private Color m_color;
        private float m_rotation;
        private Vector2 m_origin;
        private Vector2 m_scale;
        private SpriteEffects m_effect;
        private float m_layerDepth;
        /// <summary>
        /// No constructor assigns this, so it starts false until CorrectAspect is set.
        /// </summary>
        private bool m_aspectCorrect;

        #region Public

        /// <summary>
        /// Initializes the Texture of the Sprite.
        /// </summary>
        /// <param name="texture">Texture2D: Texture to use for this sprite.</param>
        public ScreenSprite(Handle<Texture2D> texture)
            : this(texture, new Vector2())
        { }

        /// <summary>
        /// Initializes the texture and position of the Sprite.
        /// </summary>
        /// <param name="texture">Texture2D: Texture to use for this sprite.</param>
        /// <param name="position">Vector2: The sprite's position on the screen.</param>
        public ScreenSprite(Handle<Texture2D> texture, Vector2 position)
            : this(texture, position, new Vector2() {X = 1, Y = 1})
        { }

        /// <summary>
        /// Initializes the Texture, Position and Scale of the Sprite.
        /// </summary>
        /// <param name="texture">Texture2D: Texture to use for this sprite.</param>
        /// <param name="position">Vector2: The sprite's position on the screen.</param>
        /// <param name="scale">Vector2: The sprite's scale on X and Y axes.</param>
        public ScreenSprite(Handle<Texture2D> texture, Vector2 position, Vector2 scale)
            : this(texture, position, scale, 1)
        { }

        /// <summary>
        /// Initializes the Texture, Position and Scale of the Sprite.
        /// </summary>
        /// <param name="texture">Texture2D: Texture to use for this sprite.</param>
        /// <param name="position">Vector2: The sprite's position on the screen.</param>
        /// <param name="scale">Vector2: The sprite's scale on X and Y axes.</param>
        /// <param name="depth">float: The sprite's depth. 0 is closest, 1 is furthest away.</param>
        public ScreenSprite(Handle<Texture2D> texture, Vector2 position, Vector2 scale, float depth)
        {
            m_texture = texture;
            m_position = position;
            // White as a tint leaves the texture's own colors unchanged.
            m_color = Color.White;
            m_rotation = 0.0f;
            m_origin = new Vector2();
            // The shorter constructors pass position (0,0), scale (1,1) and depth 1. A sprite
            // built from a texture alone therefore sits at the screen origin, unscaled, at the
            // furthest depth.
            m_scale = scale;
            m_effect = SpriteEffects.None;
            m_layerDepth = depth;

            // Cull is a public field rather than a property, so it is assigned directly and has no
            // backing member.
            Cull = false;
        }

        /// <summary>
        /// Gets or sets the sprite's texture.
        /// </summary>
        public Handle<Texture2D> Texture
        {
            get { return m_texture; }
            set { m_texture = value; }
        }

        /// <summary>
        /// Gets or sets the sprite's position.
        /// </summary>
        public Vector2 Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        /// <summary>
        /// Gets or sets the sprite's color tint.
        /// </summary>
        public Color Tint
        {
            get { return m_color; }
            set { m_color = value; }
        }

        /// <summary>
        /// Gets or sets the sprite's origin.
        /// </summary>
        public Vector2 Origin
        {
            get { return m_origin; }
            set { m_origin = value; }
        }

        /// <summary>
        /// Gets or sets the sprite's scaling along both X and Y.
        /// </summary>
        public Vector2 Scale
        {
            // Stored as given, so zero or negative components are not rejected here.
            get { return m_scale; }
            set { m_scale = value; }
        }

        public float Rotation
        {
            get { return m_rotation; }
            set { m_rotation = value; }
        }

        public SpriteEffects Effect
        {
            get { return m_effect; }
            set { m_effect = value; }
        }

        /// <summary>
        /// Gets or sets whether or not the sprite will be drawn.
        /// </summary>
        public bool Cull;

        /// <summary>
        /// Stored without clamping, so values outside the 0 to 1 range pass through as given.
        /// </summary>
        public float Depth
        {
            get { return m_layerDepth; }
            set { m_layerDepth = value; }
        }

        public bool CorrectAspect
        {
            get { return m_aspectCorrect; }
            set { m_aspectCorrect = value; }
        }

        #endregion
    }
}
