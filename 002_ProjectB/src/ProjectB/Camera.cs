/*
 * Keeps a Spatial and the lens settings, and builds the view and projection only when
 * BoundingFrustum is read. The m_customMatrix flag picks the source. SetMatrix sets it, and the
 * matrices given there are then used as they stand. The Position, Near, Far, FOV, Orthographic and
 * OrthographicHeight setters and LookAt clear it, so the next read rebuilds both matrices.
 * AspectRatio and changes made straight through the Spatial property leave the flag as it is.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A view into the world. Its Spatial faces +Y with +Z up, like every Spatial.
    /// The view and projection follow the Spatial and the lens settings unless SetMatrix gave them.
    /// </summary>
    public class Camera
    {
        private Spatial m_spatial;
        private float m_near;
        private float m_far;
        private float m_fov;
        private float m_aspectRatio;
        private bool m_orthographic;
        private float m_orthographicHeight;
        private bool m_customMatrix;
        private Matrix m_view;
        private Matrix m_projection;
        /// <summary>
        /// One frustum is reused, so a frustum a caller keeps changes on the next BoundingFrustum
        /// read.
        /// </summary>
        private BoundingFrustum m_frustum;

        public Camera()
        {
            m_spatial = new Spatial();
            m_near = 0.1f;
            m_far = 1000.0f;
            m_fov = MathHelper.PiOver4;
            m_aspectRatio = 16.0f / 9.0f;
            m_orthographicHeight = 1.0f;
            m_frustum = new BoundingFrustum(Matrix.Identity);
            Viewport = new ViewportPosition();
        }

        public Spatial Spatial { get { return m_spatial; } }

        public ViewportPosition Viewport { get; set; }

        public Vector3 Position
        {
            get { return m_spatial.Position; }
            set { m_spatial.Position = value; m_customMatrix = false; }
        }

        public Vector3 Direction { get { return m_spatial.Forward; } }

        public Vector3 Up { get { return m_spatial.Up; } }

        public float Near
        {
            get { return m_near; }
            set { m_near = value; m_customMatrix = false; }
        }

        public float Far
        {
            get { return m_far; }
            set { m_far = value; m_customMatrix = false; }
        }

        /// <summary>
        /// Vertical field of view in radians.
        /// </summary>
        public float FOV
        {
            get { return m_fov; }
            set { m_fov = value; m_customMatrix = false; }
        }

        public void SetFOV(float degrees)
        {
            // For example, 90 degrees is stored as about 1.571 radians.
            FOV = MathHelper.ToRadians(degrees);
        }

        /// <summary>
        /// Width over height; it leaves a matrix given by SetMatrix alone.
        /// </summary>
        public float AspectRatio
        {
            get { return m_aspectRatio; }
            // This setter does not clear m_customMatrix, so a new ratio has no effect under a
            // SetMatrix pair until some other setter clears the flag.
            set { m_aspectRatio = value; }
        }

        public bool Orthographic
        {
            get { return m_orthographic; }
            set { m_orthographic = value; m_customMatrix = false; }
        }

        public float OrthographicHeight
        {
            get { return m_orthographicHeight; }
            set { m_orthographicHeight = value; m_customMatrix = false; }
        }

        public void LookAt(Vector3 target, Vector3 up)
        {
            Vector3 direction = target - m_spatial.Position;
            // The rotation turns local +Y toward the target. If the target equals the position,
            // the direction is zero and CreateRotation gives the identity rotation.
            m_spatial.Rotation = MathUtil.CreateRotation(ref direction, up);
            m_customMatrix = false;
        }

        public void SetMatrix(Matrix view, Matrix projection)
        {
            m_view = view;
            m_projection = projection;
            m_customMatrix = true;
        }

        /// <summary>
        /// The frustum of view x projection, as the camera stands now.
        /// </summary>
        public BoundingFrustum BoundingFrustum
        {
            get
            {
                // A SetMatrix pair is kept as given. Otherwise both matrices are rebuilt on every
                // read, so reads with no changes in between still recompute them.
                if (!m_customMatrix)
                {
                    Vector3 position = m_spatial.Position;
                    m_view = Matrix.CreateLookAt(position, position + m_spatial.Forward, m_spatial.Up);
                    if (m_orthographic)
                    {
                        // The width comes from height times aspect: a height of 1 at 16/9 gives a
                        // width of about 1.778.
                        m_projection = Matrix.CreateOrthographic(m_orthographicHeight * m_aspectRatio, m_orthographicHeight, m_near, m_far);
                    }
                    else
                    {
                        // XNA and MonoGame throw when the field of view is outside (0, π) or the
                        // planes do not satisfy 0 < near < far.
                        m_projection = Matrix.CreatePerspectiveFieldOfView(m_fov, m_aspectRatio, m_near, m_far);
                    }
                }
                // XNA matrices use row vectors, so view comes first: world space to eye space,
                // then to clip space.
                m_frustum.Matrix = m_view * m_projection;
                return m_frustum;
            }
        }
    }
}
