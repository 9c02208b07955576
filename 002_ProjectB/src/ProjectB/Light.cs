/*
 * Holds a light's position, direction, hue, radius, angle and intensity, and packs them into three
 * Vector4 values that are rebuilt lazily after Position or Hue changes. It also owns a Camera that
 * UpdateShadowCamera aims from the light at a point ahead of a given view camera. That call has to
 * run before ShadowCamera's matrices reflect the current view.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    public class Light
    {
        private Spatial m_spatial;
        private Vector3 m_direction;
        private Color m_hue;
        private float m_radius;
        private float m_angle;
        private float m_intensity;

        private Camera m_shadowCamera;
        /// <summary>
        /// Layout filled by LightValues: [0] holds position with radius in W, [1] holds direction
        /// with angle in W, and [2] holds the hue's RGB with intensity in W.
        /// </summary>
        private Vector4[] m_values;
        /// <summary>
        /// Set by the constructor and by the Position and Hue setters. LightValues clears it when
        /// it repacks m_values.
        /// </summary>
        private bool m_dirtyValues;

        public Light(Vector3 position, float intensity)
        {
            m_spatial = new Spatial();
            m_spatial.Position = position;
            m_direction = -Vector3.UnitZ;
            m_hue = new Color(1f, 1f, 0.9f);
            m_radius = 0f;
            m_angle = 1f;
            m_intensity = intensity;
            m_shadowCamera = new Camera();
            m_values = new Vector4[3];
            m_dirtyValues = true;
        }

        public Vector4[] LightValues
        {
            get
            {
                if (m_dirtyValues)
                {
                    m_dirtyValues = false;
                    m_values[0].X = m_spatial.Position.X;
                    m_values[0].Y = m_spatial.Position.Y;
                    m_values[0].Z = m_spatial.Position.Z;
                    m_values[0].W = m_radius;
                    m_values[1].X = m_direction.X;
                    m_values[1].Y = m_direction.Y;
                    m_values[1].Z = m_direction.Z;
                    m_values[1].W = m_angle;
                    // ToVector4 puts the hue's alpha in W, and the next line overwrites it with
                    // the intensity.
                    m_values[2] = m_hue.ToVector4();
                    m_values[2].W = m_intensity;
                }

                // The same array instance is returned on every call, so a caller that writes into
                // it changes the cached values until the next repack.
                return m_values;
            }
        }

        public Vector3 Position
        {
            set
            {
                m_dirtyValues = true;
                m_spatial.Position = value;
            }
        }

        public Color Hue
        {
            get { return m_hue; }
            set
            {
                m_dirtyValues = true;
                m_hue = value;
            }
        }

        public Camera ShadowCamera { get { return m_shadowCamera; } }

        public void UpdateShadowCamera(Camera viewCamera)
        {
            Vector3 lightPosition = m_spatial.Position;
           
            Vector3 eye = viewCamera.Position + viewCamera.Direction * 25f;

            Vector3 lookat = eye - lightPosition;
            float distance = lookat.Length();

            Matrix cameraMatrix = Matrix.CreateLookAt(lightPosition, eye, Vector3.UnitZ);
            // Full view angle covering 25 units on each side of the target at its distance. For
            // example, distance 100 gives 2·atan(0.25), about 0.49 rad.
            float fov = MathUtil.Atan(25f / distance) * 2f;
            Matrix projMatrix;
            // Near and far planes sit 37.5 units on either side of the target, so distance 100
            // gives 62.5 to 137.5. At a distance of 37.5 or less the near value is not positive,
            // which CreatePerspectiveFieldOfView rejects.
            Matrix.CreatePerspectiveFieldOfView(fov, 1f, distance - 37.5f,
               distance + 37.5f, out projMatrix);

            m_shadowCamera.FOV = fov;
            m_shadowCamera.SetMatrix(cameraMatrix, projMatrix);
        }
    }
}
