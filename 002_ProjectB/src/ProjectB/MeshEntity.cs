using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A Mesh placed in the world. Bound and Tint are fields: callers set them in place.
    /// </summary>
    public class MeshEntity
    {
        private Mesh m_mesh;
        private Spatial m_spatial;

        public BoundingCylinder Bound;
        public Vector4 Tint;
        public bool ForceAlpha;

        public MeshEntity(Mesh mesh)
        {
            m_mesh = mesh;
            m_spatial = new Spatial();
            Tint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
            CullAlpha = 1.0f;
        }

        public Mesh Mesh { get { return m_mesh; } }

        public Spatial Spatial { get { return m_spatial; } }

        public float CullAlpha { get; set; }
    }
}
