/*
 * Describes a bounding cylinder in an object's local space, centered at an offset and reaching the
 * given height above and below it along local Z, with the given radius. GetSphere turns it into an
 * enclosing world-space sphere. PointInBounds tests a world point against the cylinder.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
  public struct BoundingCylinder
  {

    Vector3 m_offset;
    /// <summary>
    /// Half-extent along local Z: PointInBounds accepts points up to this distance above or below
    /// the offset, so it is not the full length.
    /// </summary>
    float m_height;
    float m_radius;

    public float Radius
    {
      get { return m_radius; }
      set { m_radius = value; }
    }

    public float Height
    {
      get { return m_height; }
      set { m_height = value; }
    }

    public Vector3 Offset
    {
      get { return m_offset; }
      set { m_offset = value; }
    }

    public BoundingCylinder( Vector3 offset, float height, float radius )
    {
      m_offset = offset;
      m_height = height;
      m_radius = radius;

    }

    public void Set( Vector3 offset, float height, float radius )
    {
      m_offset = offset;
      m_height = height;
      m_radius = radius;
    }

    /// <summary>
    /// Scales the radius by the larger of the X and Y scales and the height by the Z scale. The
    /// sphere radius is the distance from the center to the rim at either end. Example: radius 1,
    /// height 2 and scale (2, 1, 1) give sqrt(2 * 2 + 2 * 2), about 2.83.
    /// </summary>
    public BoundingSphere GetSphere( Spatial boundSpatial )
    {
      Vector3 center;

      boundSpatial.TranslateWorldVector( ref m_offset, out center );

      float t_maxScale = boundSpatial.Scale.X;
      if ( t_maxScale < boundSpatial.Scale.Y )
        t_maxScale = boundSpatial.Scale.Y;

      float t_radius = m_radius * t_maxScale;
      float t_height = boundSpatial.Scale.Z * m_height;

      return new BoundingSphere()
      {
        Center = center,
        Radius = MathUtil.Sqrt( t_radius * t_radius + t_height * t_height )
      };
    }

    /// <summary>
    /// Same result as the other GetSphere, written to an out parameter.
    /// </summary>
    public void GetSphere( Spatial boundSpatial, out BoundingSphere sphere )
    {
      Vector3 center;

      boundSpatial.TranslateWorldVector( ref m_offset, out center );

      float t_maxScale = boundSpatial.Scale.X;
      if ( t_maxScale < boundSpatial.Scale.Y )
        t_maxScale = boundSpatial.Scale.Y;

      float t_radius = m_radius * t_maxScale;
      float t_height = boundSpatial.Scale.Z * m_height;

      sphere = new BoundingSphere()
      {
        Center = center,
        Radius = MathUtil.Sqrt( t_radius * t_radius + t_height * t_height )
      };

    }

    /// <summary>
    /// Moves the point into the cylinder's local frame with the inverse matrix, so scale and
    /// rotation in boundMatrix are taken into account. The comparisons are strict, so a point
    /// exactly on the surface counts as outside.
    /// </summary>
    public bool PointInBounds( Matrix boundMatrix, Vector3 point )
    {
      Vector3 localPoint =  Vector3.Transform( point,
        Matrix.Invert( boundMatrix ) );

      localPoint -= m_offset;

      if ( MathUtil.Abs( localPoint.Z ) < m_height )
      {
        float radialDistanceSq = localPoint.X * localPoint.X;
        radialDistanceSq += localPoint.Y * localPoint.Y;

        if( radialDistanceSq < m_radius*m_radius)
          return true;
      }

      return false;
    }

  }

}
