/*
 * Holds a local transform and a cached world transform for an object that may sit under a parent
 * Spatial. The parent is held through a WeakReference, so the child does not keep it alive.
 * Setting position, rotation, scale or orientation marks the cache dirty and increments
 * m_dirtyCount. Reading World recomputes from the parent's world transform when this node or its
 * parent changed, and otherwise returns the cached value. The position, rotation and scale getters
 * and the direction vectors all read through World.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class Spatial
    {
        public Spatial()
        {
            m_parentSpatial = new WeakReference(null);
            m_local = Transform.Default;
            m_world = Transform.Default;
            m_applyRotation = true;
            m_applyTranslation = true;
            m_applyScale = true;
            m_dirtyTransform = false;
            m_dirtyCount = 0;
        }

        public bool ParentActive
        {
            get { return !( m_parentSpatial.Target == null ); }
        }

        // Don't want to hold a reference to the spatial
        public Spatial Parent
        {
            get { return (Spatial) m_parentSpatial.Target; }
            // Only marks the cache dirty; the dirty count is brought in line with the parent on
            // the next World read.
            set { m_parentSpatial.Target = value; m_dirtyTransform = true; }
        }

        // Local transform
        public Transform Local
        {
            get { return m_local; }
            set { m_local = value; m_dirtyTransform = true; }
        }

        // Property so we don't have to query the transform from the outside
        public Vector3 Position
        {
            get { return World.Position; }
            // The setter writes the local value but the getter returns the world value, so under a
            // parent the two differ.
            set { m_local.Position = value; m_dirtyTransform = true; m_dirtyCount++; }
        }

        public Quaternion Rotation
        {
            get { return World.Rotation; }
            set { m_local.Rotation = value; m_dirtyTransform = true; m_dirtyCount++; }
        }

        public Vector3 Scale
        {
            get { return World.Scale; }
            set { m_local.Scale = value; m_dirtyTransform = true; m_dirtyCount++; }
        }

        public void SetRotation(Vector3 forward, Vector3 right, Vector3 up)
        {
            m_local.SetRotation( forward, right, up );
            m_dirtyTransform = true;
            m_dirtyCount++;
        }

        // World transform
        public Transform World
        {
            // Parent.m_dirtyCount is read both before and after Parent.World, because that call
            // can copy the grandparent's count into the parent. For example, with a parent moved
            // twice (count 2) and a child count of 0, the counts differ, Apply runs, and the child
            // takes count 2; later reads return the cache until something changes.
            get
            {
                if ( ParentActive == true )
                {
                    int parentCount = Parent.m_dirtyCount;
                    Transform parentWorld = Parent.World;

                    // Only reapply if its dirty: the parent moved, or, once it caught up, something above it did
                    if ( m_dirtyTransform || ( parentCount != m_dirtyCount ) || ( Parent.m_dirtyCount != m_dirtyCount ) )
                    {
                        m_dirtyCount = Parent.m_dirtyCount;
                        Apply( parentWorld );
                    }
                }
                else
                {
                    // Without a parent, the world transform is a copy of local, refreshed only
                    // when dirty.
                    if ( m_dirtyTransform == true )
                    {
                        m_world = m_local;
                    }
                }

                m_dirtyTransform = false;
                return m_world;
            }
            // Setting World clears the dirty flag, so without a parent this value stays until the
            // next local change.
            set { m_world = value; m_dirtyTransform = false; }
        }

        // World matrix
        public Matrix WorldMatrix
        {
            get { return World.Matrix; }
        }

        // Math helper functions
        public void TransformWorldVector(ref Vector3 vec, out Vector3 outVec )
        {
            // Applies the Transform's RawTransform to vec: the local one when there is no parent,
            // otherwise the world one, recalculated first if dirty.
            if (ParentActive == false)
            {
                if (m_local.Dirty == true)
                {
                    m_local.RecalculateTransform();
                }

                Vector3.Transform(ref vec, ref m_local.RawTransform, out outVec);
            }
            else
            {
                m_world = World;
                if (m_world.Dirty == true)
                {
                    m_world.RecalculateTransform();
                }

                Vector3.Transform(ref vec, ref m_world.RawTransform, out outVec);
            }
        }

        // Math helper functions, outVec.Z = 0
        public void TranslateWorldVector(ref Vector3 vec, out Vector3 outVec)
        {
            // Rotates vec and adds the position; unlike TransformWorldVector, scale is not
            // applied.
            if ( ParentActive == false )
            {
                if ( m_local.Dirty == true )
                {
                    m_local.RecalculateTransform();
                }

                outVec = m_local.Position;
                outVec = Vector3.Transform( vec, m_local.Rotation ) + outVec;
            }
            else
            {
                m_world = World;
                if ( m_world.Dirty == true )
                {
                    m_world.RecalculateTransform();
                }

                outVec = m_world.Position;
                outVec = Vector3.Transform(vec, m_world.Rotation) + outVec;
            }
        }

        // if in local space can stay in there, if in world space, can ...
        public bool ApplyRotation
        {
            // Apply reads these flags to choose which parts of the parent transform to combine.
            get { return m_applyRotation; }
            set { m_applyRotation = value; }
        }

        public bool ApplyTranslation
        {
            get { return m_applyTranslation; }
            set { m_applyTranslation = value; }
        }

        public bool ApplyScale
        {
            get { return m_applyScale; }
            set { m_applyScale = value; }
        }
        
        // Do the math
        public void Apply(Transform parent)
        {
            // Starts from the local transform each time, so repeated calls do not stack parent
            // transforms.
            m_world = m_local;
            m_world.Apply( ref parent, m_applyRotation, m_applyTranslation, m_applyScale );
        }

        // Do the math with a spatial
        public void Apply(Spatial parent)
        {
            Apply(parent.World);
        }

        public Vector3 Forward
        {
            get
            {
                // Forward is local +Y, Up is +Z and Right is +X, each rotated by the world
                // rotation.
                return Vector3.Transform( Vector3.UnitY, Rotation );
            }
        }

        public Vector3 Up
        {
            get
            {
                return Vector3.Transform(Vector3.UnitZ, Rotation);
            }
        }

        public Vector3 Right
        {
            get
            {
                return Vector3.Transform( Vector3.UnitX, Rotation );
            }
        }

        // Right handed
        public static Quaternion InverseBaseRotation = Quaternion.Inverse( MathUtil.CreateRotation(Vector3.UnitY, Vector3.UnitZ) );

        // Member variables
        private WeakReference       m_parentSpatial;

        private Transform           m_local;
        private Transform           m_world;

        private bool                m_applyRotation;
        private bool                m_applyTranslation;
        private bool                m_applyScale;

        /// <summary>
        /// m_dirtyTransform marks a change not yet applied. m_dirtyCount counts local changes, and
        /// under a parent it is overwritten with the parent's count whenever World recomputes.
        /// </summary>
        private bool                m_dirtyTransform;
        private int                 m_dirtyCount;
    }
}
