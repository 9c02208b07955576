/*
 * Holds position, rotation and scale and builds the world matrix from them lazily. Every setter
 * and Apply method sets the dirty flag, and the Matrix getter and TranslateVector rebuild
 * RawTransform through RecalculateTransform only while that flag is set. As a struct, each copy
 * carries its own cached matrix and dirty flag.
 */
using System;

using Microsoft.Xna.Framework;

namespace ProjectB
{
	public struct Transform
	{
        /// <summary>
        /// Cached matrix, current only while Dirty is false; the Matrix property refreshes it
        /// first.
        /// </summary>
        public Matrix RawTransform;

        private Vector3 m_position;
        private Quaternion m_rotation;
        private Vector3 m_scale;

        private bool m_dirtyTransform;

        public static Transform Default
        {
            get
            {
                // Goes through the property setters, so the result starts dirty and the matrix is
                // built on first use.
                Transform t = new Transform
                {
                    Position = new Vector3(0.0f),
                    Rotation = new Quaternion(0f, 0f, 0f, 1.0f),
                    Scale = new Vector3(1.0f)
                };

                return t;
            }
        }

        public Transform(ref Vector3 position, ref Quaternion rotation, float scale)
        {
            // Zero matrix with the dirty flag set, so the first Matrix read replaces it.
            RawTransform = new Matrix();
            m_dirtyTransform = true;
            m_position = position;
            m_rotation = rotation;
            m_scale = new Vector3(scale);
        }

        public Transform(ref Vector3 position, ref Quaternion rotation, ref Vector3 scale)
        {
            RawTransform = new Matrix();
            m_dirtyTransform = true;
            m_position = position;
            m_rotation = rotation;
            m_scale = scale;
        }

        public bool Dirty
        {
            get { return m_dirtyTransform; }
        }

        public void Apply(ref Transform t)
        {
            m_dirtyTransform = true;

            // Scales multiply component-wise and positions add; the incoming translation is not
            // rotated or scaled. Normalizing keeps repeated quaternion products at unit length.
            m_scale = m_scale * t.m_scale;
            m_rotation = m_rotation * t.m_rotation;

            m_rotation.Normalize();

            m_position = m_position + t.m_position;
        }

        public void Apply(ref Transform t, bool applyRotation, bool applyTranslation, bool applyScale)
        {
            m_dirtyTransform = true;

            if (applyScale)
            {
                m_scale = m_scale * t.m_scale;
            }

            if (applyRotation)
            {
                m_rotation = m_rotation * t.m_rotation;
                m_rotation.Normalize();
            }

            if (applyTranslation)
            {
                m_position = m_position + t.m_position;
            }
        }

        public void ApplyTranslation(ref Transform t)
        {
            m_dirtyTransform = true;
            m_position = m_position + t.m_position;
        }

        public void ApplyScale(ref Transform t)
        {
            m_dirtyTransform = true;
            m_scale = m_scale * t.m_scale;
        }

        public void ApplyRotation(ref Transform t)
        {
            m_dirtyTransform = true;
            m_rotation = m_rotation * t.m_rotation;
            m_rotation.Normalize();
        }

        public Vector3 Position
        {
            get { return m_position; }
            set 
            { 
                m_position = value;
                m_dirtyTransform = true;
            }
        }

        public Quaternion Rotation
        {
            get { return m_rotation; }
            set
            {
                m_rotation = value;
                m_rotation.Normalize();
                m_dirtyTransform = true;
            }
        }

        public Vector3 Scale
        {
            get { return m_scale; }
            set
            {
                m_scale = value;
                m_dirtyTransform = true;
            }
        }

        /// <summary>
        /// Reading this can recompute and store the matrix, so it changes the struct it is read
        /// from.
        /// </summary>
        public Matrix Matrix
        {
            get 
            {
                if (m_dirtyTransform)
                {
                    RecalculateTransform();
                }
                return RawTransform; 
            }
        }

        /// <summary>
        /// Uses the full matrix, so vec is scaled, rotated and then moved by the position.
        /// </summary>
        public void TranslateVector(ref Vector3 vec, out Vector3 outVec)
        {
            if (m_dirtyTransform)
            {
                RecalculateTransform();
            }
            Vector3.Transform(ref vec, ref RawTransform, out outVec);
        }
        
        public void RecalculateTransform()
        {
            m_dirtyTransform = false;

            RawTransform = Matrix.CreateFromQuaternion(m_rotation);
            // Scale times rotation, then the translation row: points are scaled, rotated, then
            // moved. With scale 2, no rotation and position (5,0,0), the point (1,0,0) maps to
            // (7,0,0).
            RawTransform = Matrix.CreateScale(m_scale) * RawTransform;
            RawTransform.Translation = m_position;
        }

        /// <summary>
        /// Converts the rotation matrix formed by the three axes into a quaternion.
        /// </summary>
        public void SetRotation(Vector3 forward, Vector3 right, Vector3 up)
        {
            m_dirtyTransform = true;

            Quaternion q; 
            q = new Quaternion();
            float trace = right.X + up.Y + forward.Z;
            // With right, up and forward equal to the unit X, Y and Z axes, trace is 3, W =
            // sqrt(4) * 0.5 = 1 and X, Y, Z are 0, the identity.
            if (trace > 0.00001f)
            {
                q.W = (float)Math.Sqrt(trace + 1.0f);
                float invw = 0.5f / q.W;
                q.W *= 0.5f;
                q.X = (forward.Y - up.Z) * invw;
                q.Y = (right.Z - forward.X) * invw;
                q.Z = (up.X - right.Y) * invw;
            }
            else
            {
                // When the trace is near zero or negative, the component for the largest diagonal
                // entry is taken by square root first, keeping the divisor 0.5/q away from zero.
                if ((right.X > up.Y) && (right.X > forward.Z))
                {
                    float s = 1.0f + right.X - up.Y - forward.Z;

                    q.X = (float)Math.Sqrt(s);
                    float invx = 0.5f / q.X;
                    q.X *= 0.5f;

                    q.Y = (up.X + right.Y) * invx;
                    q.Z = (right.Z + forward.X) * invx;
                    q.W = (forward.Y - up.Z) * invx;
                }
                else if (up.Y > forward.Z)
                {
                    float s = 1.0f - right.X + up.Y - forward.Z;
                    q.Y = (float)Math.Sqrt(s);
                    float invy = 0.5f / q.Y;
                    q.Y *= 0.5f;

                    q.X = (up.X + right.Y) * invy;
                    q.Z = (forward.Y + up.Z) * invy;
                    q.W = (right.Z - forward.X) * invy;
                }
                else
                {
                    float s = 1.0f - right.X - up.Y + forward.Z;
                    q.Z = (float)Math.Sqrt(s);
                    float invz = 0.5f / q.Z;
                    q.Z *= 0.5f;

                    q.X = (right.Z + forward.X) * invz;
                    q.Y = (forward.Y + up.Z) * invz;
                    q.W = (up.X - right.Y) * invz;
                }
            }

            q.Normalize();

            // Set directly rather than through Rotation; the Normalize above and the dirty flag
            // set at the start already do what the setter does.
            m_rotation = q;
        }
	}
}
