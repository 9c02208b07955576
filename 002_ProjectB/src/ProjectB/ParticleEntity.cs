using System;
using ProjectB;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    /// <summary>
    /// An instance of a ParticleType.  Usually what goes into the ParticleSystem
    /// </summary>
    public class ParticleEntity
    {
        /// <summary>
        /// If the emitter should release particles or not
        /// </summary>
        public bool Active;

        /// <summary>
        /// Handle to the ParticleType
        /// </summary>
        public Handle<ParticleType> ParticleTypeHandle;
        /// <summary>
        /// Type instance that goes with ParticleTypeHandle. The constructor leaves it null and sets
        /// the handle to 0.
        /// </summary>
        public ParticleType ParticleType;

        /// <summary>
        /// Offset of the emitter from its center in local space
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Last position in world space the emitter was at
        /// </summary>
        public Vector3 LastPosition;

        /// <summary>
        /// Rotation of the emitter
        /// </summary>
        public Quaternion Rotation;

        /// <summary>
        /// Rotation speed of the emitter
        /// </summary>
        public float RotationSpeed;

        /// <summary>
        /// Wind system to affect the particles
        /// </summary>
        public WindSystem Wind;

        public bool VelocityAligned;
        public bool DieWithParent;
        public float LifeTime;
        public float TimeSinceEmission;
        public int LastEmissionIndex;
        public int StartIndex;
        public int EndIndex;
        public float Scale;
        public Vector4 Tint;
        public int GroupIndex;
        /// <summary>
        /// Held weakly, so an emitter does not keep its parent Spatial alive.
        /// </summary>
        private WeakReference m_parentSpatial;

        public Spatial ParentSpatial
        {
            // Gives null if no parent was set or the parent has been collected, so check for null
            // before use.
            get { return (Spatial)m_parentSpatial.Target; }
            set { m_parentSpatial.Target = value; }
        }

        public BoundingCylinder Bound;
        public float TimeSinceLastUpdate;

        public ParticleEntity(int group, int initialIndex, int endIndex)
        {
            Active = false;
            ParticleTypeHandle = new Handle<ParticleType>(0);
            LastPosition = new Vector3();
            Offset = new Vector3();
            // new Quaternion() has all four components zero, not Quaternion.Identity.
            Rotation = new Quaternion();
            RotationSpeed = 0.0f;
            Wind = null;
            VelocityAligned = false;
            DieWithParent = false;
            LifeTime = 0.0f;
            TimeSinceEmission = 0.0f;
            StartIndex = initialIndex;
            EndIndex = endIndex;
            // Emission starts at the beginning of this entity's StartIndex..EndIndex range.
            LastEmissionIndex = initialIndex;
            Scale = 1.0f;
            // All four components are 1.
            Tint = new Vector4(1);
            GroupIndex = group;
            // The WeakReference starts with a null target, so ParentSpatial can be read and set
            // before any parent is assigned.
            m_parentSpatial = new WeakReference(null);
            TimeSinceLastUpdate = 1;
        }
    }
}
