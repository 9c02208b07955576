/*
 * Represents one pooled cloth patch: a fixed 17 by 17 vertex grid (16 by 16 quads). The
 * constructor builds its index, color, texture coordinate and tangent data once and leaves
 * positions and normals for per-frame writes. Start binds the patch to a parent spatial and four
 * corner anchors. The parent is held through a weak reference, so Active turns false once the
 * parent is cleared or collected. CalculateCameraDistance stores the sort key that CompareTo
 * orders by, and ClothDistComparer offers a separate ordering from a camera position and
 * direction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Runtime;

namespace ProjectB
{
  public class Cloth : IComparable<Cloth>
  {

    /// <summary>
    /// Max anchors a cloth can have, one for each corner
    /// </summary>
    public const int MaxAnchors = 4;
    /// <summary>
    /// Quads per side; every grid size below derives from it: 17 vertices per side, 289 vertices,
    /// 512 triangles and 1536 indices.
    /// </summary>
    public const int CHUNKWIDTH = 16;
    public const int CHUNKWIDTHH = CHUNKWIDTH / 2;
    public const int CHUNKVERTWIDTH = ( CHUNKWIDTH + 1 );
    public const int CHUNKVERTCOUNT = ( CHUNKVERTWIDTH * CHUNKVERTWIDTH );
    public const int CHUNKTRIANGLECOUNT = ( CHUNKWIDTH * CHUNKWIDTH * 2 );
    public const int CHUNKINDEXCOUNT = CHUNKTRIANGLECOUNT * 3;
    /// <summary>
    /// Half of the full triangle and index counts.
    /// </summary>
    public const int CHUNKTRIANGLELODCOUNT = ( CHUNKTRIANGLECOUNT / 2 );
    public const int CHUNKINDEXLODCOUNT = CHUNKTRIANGLELODCOUNT * 3;
    
    public const float CHUNKWIDTHF = (float)CHUNKWIDTH;
    public const float CHUNKWIDTHFINV = 1.0f / CHUNKWIDTHF;
    public const float CHUNKWIDTHHF = (float)CHUNKWIDTHH;

    /// <summary>
    /// Sort key for cloths that are inactive or behind the camera, so they order after cloths in
    /// front with smaller keys.
    /// </summary>
    public const int MaxDist = 2000000000;

    private System.WeakReference m_parentSpatial;
    public Vector3 LastPosition, LastVelocity;
    public ClothType Type;

    public bool Active
    {
      get
      {
        // The parent is held weakly, so this is false after Remove clears it and also once the
        // parent spatial has been collected.
        return ( ParentSpatial == null ) ? false : true;
      }
    }

    public Spatial ParentSpatial
    {
      get { return (Spatial)m_parentSpatial.Target; }
      set { m_parentSpatial.Target = value; }
    }

    public MeshEntity MeshEnt;
    public Vector3[] AnchorPoints;

    /// <summary>
    /// Squared camera distance times 100, as an integer.
    /// </summary>
    public int m_cameraDistance;

    public Cloth( ClothType clothType, Handle<Material> mat, BufferFactory bufferFactory )
    {
      Type = clothType;

      // Starts empty, so a new pooled cloth stays inactive until Start.
      m_parentSpatial = new WeakReference( null );
      m_parentSpatial.Target = null;

      var mesh = new Mesh( mat );
      MeshEnt = new MeshEntity( mesh );

      AnchorPoints = new Vector3[ MaxAnchors ];

      // Placeholder unit square in the XZ plane that Start overwrites. The order is top left, top
      // right, bottom left, bottom right, and the processor's interpolation relies on it.
      AnchorPoints[ 0 ] = new Vector3( -1, 0, 1 );
      AnchorPoints[ 1 ] = new Vector3( 1, 0, 1 );
      AnchorPoints[ 2 ] = new Vector3( -1, 0, -1 );
      AnchorPoints[ 3 ] = new Vector3( 1, 0, -1 );

      m_cameraDistance = MaxDist;

      //Index
      IndexBuffer indexBuffer = bufferFactory.CreateIndexBuffer( CHUNKINDEXCOUNT );
      var indexArray = new ushort[ CHUNKINDEXCOUNT ];

      int index = 0;
      // Two triangles per quad, (lt, lb, rb) and (rb, rt, lt), sharing the lt-rb diagonal.
      // Example: quad x 0, y 0 uses vertices 0, 1, 17 and 18. The highest index, 288, fits in a
      // ushort.
      for ( int y = 0; y < CHUNKWIDTH; y++ )
      {
        for ( int x = 0; x < CHUNKWIDTH; x++ )
        {
          int xidx = x;
          int xRight = x + 1;

          int topRow = ( CHUNKVERTWIDTH ) * y;
          int bottomRow = ( CHUNKVERTWIDTH ) * ( y + 1 );

          ushort ltidx = (ushort)( xidx + ( topRow ) );
          ushort rtidx = (ushort)( xRight + ( topRow ) );
          ushort lbidx = (ushort)( xidx + ( bottomRow ) );
          ushort rbidx = (ushort)( xRight + ( bottomRow ) );

          indexArray[ index ] = ltidx;
          indexArray[ index + 1 ] = lbidx;
          indexArray[ index + 2 ] = rbidx;
          indexArray[ index + 3 ] = rbidx;

          indexArray[ index + 4 ] = rtidx;
          indexArray[ index + 5 ] = ltidx;

          index += 6;
        }
      }

      indexBuffer.SetData( indexArray );

      //Color
      VertexBuffer colorBuffer = bufferFactory.CreateColorBuffer( CHUNKVERTCOUNT );
      Color[] colorArray = new Color[ CHUNKVERTCOUNT ];
      for ( int i = 0; i < CHUNKVERTCOUNT; i++ )
        colorArray[ i ] = new Color( 1.0f, 1.0f, 1.0f, 1.0f );

      colorBuffer.SetData( colorArray );

      //TexCoords
      VertexBuffer texCoordBuffer = bufferFactory.CreateTexCoordBuffer( CHUNKVERTCOUNT );
      var texCoordArray = new Vector2[ CHUNKVERTCOUNT ];
      // U and V step by 1/16 across the 17 columns and rows, running from 0 to 1 inclusive.
      // Because 1/16 is exact in binary, the last value is exactly 1.
      float segmentStep = CHUNKWIDTHFINV;
      float v = 0;

      for ( int y = 0; y < CHUNKVERTWIDTH; y++ )
      {
        float x = 0;
        var rowStart = y * ( CHUNKVERTWIDTH );
        for ( int i = 0; i < CHUNKVERTWIDTH; i++ )
        {
          texCoordArray[ i + rowStart ] = new Vector2( x, v );
          x += segmentStep;
        }
        v += segmentStep;
      }
      texCoordBuffer.SetData( texCoordArray );

      //Tangent
      VertexBuffer tangentBuffer = bufferFactory.CreateTangentBuffer( CHUNKVERTCOUNT );
      var tangentArray = new Vector3[ CHUNKVERTCOUNT ];
      // Constant placeholder; Start replaces the tangents with values derived from the anchor
      // edges.
      for ( int i = 0; i < CHUNKVERTCOUNT; i++ )
        tangentArray[ i ] = new Vector3( 1, 0, 0 );

      tangentBuffer.SetData( tangentArray );

      //Position
      mesh.PositionBuffer = bufferFactory.CreatePositionBuffer( CHUNKVERTCOUNT );

      //Normal
      mesh.NormalBuffer = bufferFactory.CreateNormalBuffer( CHUNKVERTCOUNT );



      mesh.ColorBuffer = colorBuffer;
      mesh.TangentBuffer = tangentBuffer;
      mesh.TexCoordBuffer = texCoordBuffer;
      mesh.IndexBuffer = indexBuffer;

      mesh.FinalizeBinding();

    }

    public void Start( Spatial parent, ClothType type, Handle<Material> mat, Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, Vector3 bottomRight )
    {

      Type = type;
      ParentSpatial = parent;

      //Average points
      Vector3 centerPos = ( topLeft + topRight + bottomLeft + bottomRight ) * 0.25f;
      // Half the top-left to bottom-right diagonal serves as both the cylinder radius and its
      // half-height around the average of the corners.
      var dist = ( topLeft - bottomRight ).Length() * 0.5f;

      MeshEnt.Bound = new BoundingCylinder( centerPos, dist, dist );
      MeshEnt.Mesh.Material = mat;

      AnchorPoints[ 0 ] = topLeft;
      AnchorPoints[ 1 ] = topRight;
      AnchorPoints[ 2 ] = bottomLeft;
      AnchorPoints[ 3 ] = bottomRight;

      // The first row's tangents follow the top edge direction and blend toward the bottom edge
      // direction row by row with fraction y/16. Every vertex in a row gets the same value.
      var dir_TlTr = AnchorPoints[ 1 ] - AnchorPoints[ 0 ];
      MathUtil.Normalize( ref dir_TlTr );

      var dir_BlBr = AnchorPoints[ 3 ] - AnchorPoints[ 2 ];
      MathUtil.Normalize( ref dir_BlBr );

      //Calculate tangent
      float segmentStep = CHUNKWIDTHFINV;
      float rowFraction = 0;

      for ( int y = 0; y < CHUNKVERTWIDTH; y++ )
      {
        var rowStart = y * ( CHUNKVERTWIDTH );
        for ( int i = 0; i < CHUNKVERTWIDTH; i++ )
        {
          TempTangents[ i + rowStart ] = Vector3.Lerp( dir_TlTr, dir_BlBr, rowFraction );
        }
        rowFraction += segmentStep;
      }

      MeshEnt.Mesh.Tangents = TempTangents;

    }

    /// <summary>
    /// Static scratch array shared by all Cloth instances and filled in Start.
    /// </summary>
    static Vector3[] TempTangents = new Vector3[ CHUNKVERTCOUNT ];

    public int CompareTo( Cloth other )
    {
      // Ascending order: smaller keys, meaning nearer cloths in front of the camera, sort first.
      return m_cameraDistance - other.m_cameraDistance;
    }

    /// <summary>
    /// Only the sign of the dot product matters, so worldDir need not be unit length. Example: a
    /// cloth 10 units ahead gives 10 * 10 * 100 = 10000, while one behind the camera or inactive
    /// keeps MaxDist.
    /// </summary>
    public void CalculateCameraDistance( Vector3 worldPos, Vector3 worldDir )
    {

      var newDist = MaxDist;

      if ( Active )
      {

        var look = ParentSpatial.Position - worldPos;
        float dtest;
        Vector3.Dot( ref worldDir, ref look, out dtest );

        if ( dtest > 0 )
        {
          newDist = (int)( look.LengthSquared() * 100.0f );
        }

      }

      m_cameraDistance = newDist;

    }

  }

  /// <summary>
  /// Orders active cloths before inactive ones. When both cloths are in front of the camera, they
  /// compare by squared distance, with the float difference truncated to int so gaps under 1 count
  /// as equal. Otherwise the cloth with the larger dot product against WorldDirection comes first.
  /// </summary>
  public class ClothDistComparer : IComparer<Cloth>
  {

    public Vector3 WorldPosition;
    public Vector3 WorldDirection;

    public int Compare( Cloth x, Cloth y )
    {

      if( x.Active && y.Active )
      {

        var view = x.ParentSpatial.Position - WorldPosition;
        var view2 = y.ParentSpatial.Position - WorldPosition;

        float dot;
        Vector3.Dot( ref WorldDirection, ref view, out dot );

        float dot2;
        Vector3.Dot( ref WorldDirection, ref view2, out dot2 );

        var xInFront = dot > 0;
        var yInFront = dot2 > 0;

        if( xInFront )
        {
        
          if( yInFront )
          {
            return (int)( view.LengthSquared() - view2.LengthSquared() );
          }
        }

        return dot2.CompareTo( dot );

      }
      else if( x.Active )
      {
        return -1;
      }
      else if( y.Active )
      {
        return 1;
      }

        return 0;

    }

  }
}
