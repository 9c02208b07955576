/*
 * Runs one worker's share of the per-frame cloth update on the thread pool. The cloth list arrives
 * sorted nearest first, and the worker visits indices StartIdx, StartIdx + Step and so on. The
 * nearest of those get a full wind simulation with computed normals, the next ones a cheaper
 * waving pass with flat normals, and further ones only a copy of the parent's position and
 * rotation; cloths beyond MaxVisible get nothing. Each instance owns scratch position and normal
 * arrays that it reuses for every cloth it handles, and it signals UpdateEvent when its pass ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;

namespace ProjectB
{
  public class ClothProcessor
  {

    public List<Cloth> Cloths;

    /// <summary>
    /// The owner sets these before each queued Update; the worker only reads them.
    /// </summary>
    public int StartIdx;
    public int EndIdx;
    public int Step;
    public RunTime RunTime;

    public Vector3 WindNorm;
    public float WindSpeed;
    public float WindVariable;

    public ManualResetEvent UpdateEvent;

    public int MaxClothsFullUpdate;
    public int MaxClothsToUpdate;
    public int MaxVisible;

    /// <summary>
    /// Each array holds one cloth grid of 289 vertices.
    /// </summary>
    Vector3[] m_tempPositions;
    Vector3[] m_tempNorms;

    public ClothProcessor()
    {
      m_tempPositions = new Vector3[ Cloth.CHUNKVERTCOUNT ];
      m_tempNorms = new Vector3[ Cloth.CHUNKVERTCOUNT ];

      UpdateEvent = null;
    }

    public void Update( object obj )
    {

      // One index runs through all three loops, so each tier starts where the previous one
      // stopped. Example: StartIdx 1 with Step 3 gives full updates for 1, 4, 7 and 10, basic
      // updates for 13 through 22, and spatial-only updates for 25 through 97.
      int i = StartIdx;

      for( ; i < MaxClothsFullUpdate && i < EndIdx; i += Step )
      {
        // Inactive slots are skipped but still use up their index in the tier limits.
        if ( Cloths[ i ].Active )
        {
          UpdateCloth( Cloths[ i ], RunTime, WindNorm, WindSpeed, WindVariable, m_tempPositions, m_tempNorms );
        }
      }

      for ( ; i < MaxClothsToUpdate && i < EndIdx; i += Step )
      {
        if ( Cloths[ i ].Active )
        {
          UpdateClothBasic( Cloths[ i ], RunTime, WindNorm, WindSpeed, WindVariable, m_tempPositions, m_tempNorms );
        }
      }

      for( ; i < MaxVisible && i < EndIdx; i += Step )
      {
        if ( Cloths[ i ].Active )
        {
          UpdateClothSpatialOnly( Cloths[ i ] );
        }
      }

      // The field is cleared before Set so that a later call does not signal the same event again
      // unless a new one is assigned.
      if ( UpdateEvent != null )
      {
        var temp = UpdateEvent;
        UpdateEvent = null;
        temp.Set();
      }

    }

    /// <summary>
    /// Only follows the parent; the mesh shape stays as it was last written.
    /// </summary>
    public static void UpdateClothSpatialOnly( Cloth cloth )
    {

      var pos = cloth.ParentSpatial.Position;
      cloth.MeshEnt.Spatial.Position = pos;

      var outputRot = cloth.ParentSpatial.Rotation;
      cloth.MeshEnt.Spatial.Rotation = outputRot;

    }

    public static void UpdateClothBasic( Cloth cloth, RunTime runTime, Vector3 windNorm, float windLength, float windVariable, Vector3[] positionheap, Vector3[] normHeap )
    {
      var pos = cloth.ParentSpatial.Position;
      cloth.MeshEnt.Spatial.Position = pos;

      var outputRot = cloth.ParentSpatial.Rotation;
      cloth.MeshEnt.Spatial.Rotation = outputRot;


      // Conjugating a unit rotation quaternion gives its inverse, which brings the world wind
      // direction into the cloth's local frame, where the anchors are defined.
      var invRot = outputRot;
      invRot.Conjugate();

      Vector3 windDirLocal = windNorm;
      Vector3.Transform( ref windDirLocal, ref invRot, out windDirLocal );

      // Swings between 0 and 1 with game time.
      var toggle = MathUtil.Sin( runTime.GameTime ) * 0.5f + 0.5f;
      float mulDist = Cloth.CHUNKWIDTHFINV;
      float heightf = 0;

      // Each vertex is a bilinear blend of the anchors: column fraction j/16 along the top and
      // bottom edges, then row fraction i/16 between those two points.
      for ( int i = 0; i < Cloth.CHUNKVERTWIDTH; i++ ) //height
      {
        var rowStart = i * Cloth.CHUNKVERTWIDTH;
        float widthMulf = 0;

        for ( int j = 0; j < Cloth.CHUNKVERTWIDTH; j++ ) //width
        {

          var upperBound = Vector3.Lerp( cloth.AnchorPoints[ 0 ], cloth.AnchorPoints[ 1 ], widthMulf );
          var lowerBound = Vector3.Lerp( cloth.AnchorPoints[ 2 ], cloth.AnchorPoints[ 3 ], widthMulf );

          var newPoint = Vector3.Lerp( upperBound, lowerBound, heightf );

          // Equals 1 on the top and bottom rows and 0 on the middle row, so the push along the
          // wind is strongest at those edges. Row 4, for example, gives |(0.25 - 0.5) * 2| = 0.5.
          var abs = MathUtil.Abs( ( heightf - 0.5f ) * 2.0f );
          var idx = j + rowStart;

          positionheap[ idx ] = newPoint + ( windDirLocal * abs * toggle );
          widthMulf += mulDist;
        }

        heightf += mulDist;
      }

      // Every normal in this tier is flat +Y.
      for ( int i = 0, iLength = Cloth.CHUNKVERTCOUNT; i < iLength; i++ )
        normHeap[ i ] = new Vector3 { Y = 1 };

      cloth.MeshEnt.Mesh.Positions = positionheap;
      cloth.MeshEnt.Mesh.Normals = normHeap;

    }

    public static void UpdateCloth( Cloth cloth, RunTime runTime, Vector3 windNorm, float windSpeed, float windVariable, Vector3[] positionheap, Vector3[] normHeap )
    {

      var pos = cloth.ParentSpatial.Position;
      cloth.MeshEnt.Spatial.Position = pos;

      var outputRot = cloth.ParentSpatial.Rotation;
      cloth.MeshEnt.Spatial.Rotation = outputRot;

      var invRot = outputRot;
      invRot.Conjugate();

      float mulDist = Cloth.CHUNKWIDTHFINV;

      // Forward runs from the bottom edge midpoint to the top edge midpoint, and rightDir from the
      // left edge midpoint to the right one. Their cross product is the flag's facing normal.
      var forward = ( cloth.AnchorPoints[ 0 ] + cloth.AnchorPoints[ 1 ] - cloth.AnchorPoints[ 2 ] - cloth.AnchorPoints[ 3 ] ) * 0.5f;
      var rightDir = ( cloth.AnchorPoints[ 1 ] + cloth.AnchorPoints[ 3 ] - cloth.AnchorPoints[ 0 ] - cloth.AnchorPoints[ 2 ] ) * 0.5f;

      Vector3 flagNormal = Vector3.Cross( forward, rightDir );
      MathUtil.Normalize( ref flagNormal );

      Vector3 windDirLocal = windNorm;

      var velocity = cloth.LastVelocity;

      Vector3.Transform( ref windDirLocal, ref invRot, out windDirLocal );
      Vector3.Transform( ref velocity, ref invRot, out velocity );

      // A back sail reacts to movement in the opposite direction.
      if ( cloth.Type == ClothType.BackSail )
      {
        velocity = -velocity;
      }

      Vector3 normVel = velocity;
      MathUtil.Normalize( ref normVel );

      // Both values are clamped to 0..1, so only wind or motion toward the normal's side makes the
      // cloth billow. Velocity is not normalized here, so fast motion saturates at 1.
      float dotVelocity = MathUtil.Saturate( Vector3.Dot( velocity, flagNormal ) );
      float dotWind = MathUtil.Saturate( Vector3.Dot( windDirLocal, flagNormal ) );

      // Ranges from 0.5 to 1 and oscillates faster with stronger wind.
      var bounce = MathUtil.Sin( runTime.GameTime * windSpeed * 3 ) * 0.25f + 0.75f;

      // The length from the top-left to the bottom-left anchor sets the billow scale, which is 20
      // percent of that length.
      var width = ( cloth.AnchorPoints[ 0 ] - cloth.AnchorPoints[ 2 ] ).Length();
      var biasSpeed = width * 0.2f;

      // diffAmt and turbAmt are each at most 0.5, so 1 minus their sum stays in 0..1.
      // windNoneFlag, the resting sag, therefore fades as wind and motion grow.
      var diffAmt = bounce * dotWind * 0.5f;
      var turbAmt = dotVelocity * 0.5f;

      //Wind
      Vector3 windFlag = ( windDirLocal * diffAmt + normVel * turbAmt ) * biasSpeed;

      //None wind
      Vector3 windNoneFlag = new Vector3( 0, 0, 1 ) + flagNormal * 0.5f;
      MathUtil.Normalize( ref windNoneFlag );

      windNoneFlag *= biasSpeed * ( 1.0f - ( diffAmt + turbAmt ) );

      float heightf = 0;

      for ( int i = 0; i < Cloth.CHUNKVERTWIDTH; i++ ) //height
      {
        var rowStart = i * Cloth.CHUNKVERTWIDTH;
        float widthMulf = 0;

        // Equals 0 on the top and bottom rows and 1 on the middle row.
        float highestPoint = 1.0f - MathUtil.Abs( ( heightf - 0.5f ) * 2.0f );

        for ( int j = 0; j < Cloth.CHUNKVERTWIDTH; j++ ) //width
        {

          var upperBound = Vector3.Lerp( cloth.AnchorPoints[ 0 ], cloth.AnchorPoints[ 1 ], widthMulf );
          var lowerBound = Vector3.Lerp( cloth.AnchorPoints[ 2 ], cloth.AnchorPoints[ 3 ], widthMulf );

          Vector3 newPoint = Vector3.Lerp( upperBound, lowerBound, heightf );

          // Gives the same profile across columns. yMul averages the two profiles: 1 at the center
          // vertex, 0.5 at edge midpoints and 0 at the four corners. highestPoint is also 0 at the
          // corners, so the corners stay on their anchors.
          float widthMul = 1.0f - MathUtil.Abs( ( widthMulf - 0.5f ) * 2.0f );
          float yMul = widthMul * 0.5f + highestPoint * 0.5f;

          var idx = j + rowStart;

          // Center vertex example: yMul 1, highestPoint 1 and heightf 0.5 add windFlag plus (1 -
          // bounce) * windNoneFlag * 0.5.
          positionheap[ idx ] = newPoint + ( windFlag * yMul ) + ( ( 1.0f - bounce ) * windNoneFlag * highestPoint * heightf );

          widthMulf += mulDist;
        }

        heightf += mulDist;
      }

      // Normals are computed only after every position is written, because each normal reads its
      // neighbors. Interior vertices use central differences, cross(left - right, up - down).
      int dim = Cloth.CHUNKWIDTH;

      for ( int h = 1; h < dim; h++ )
      {
        int rowStart = h * Cloth.CHUNKVERTWIDTH;

        for ( int w = 1; w < dim; w++ ) //width
        {

          int i = w + rowStart;
          var up = positionheap[ i - Cloth.CHUNKVERTWIDTH ];
          var down = positionheap[ i + Cloth.CHUNKVERTWIDTH ];
          var left = positionheap[ i - 1 ];
          var right = positionheap[ i + 1 ];

          Vector3 tempNorm = Vector3.Cross( left - right, up - down );
          MathUtil.Normalize( ref tempNorm );

          normHeap[ i ] = tempNorm;

        }

      }

      // Left column, rows 1 to 15: the vertex itself stands in for its missing left neighbor.
      for ( int h = 1; h < dim; h++ )
      {

        int i = h*Cloth.CHUNKVERTWIDTH;

        var up = positionheap[ i - Cloth.CHUNKVERTWIDTH ];
        var down = positionheap[ i + Cloth.CHUNKVERTWIDTH ];
        var left = positionheap[ i ];
        var right = positionheap[ i + 1 ];

        Vector3 tempNorm = Vector3.Cross( left - right, up - down );
        MathUtil.Normalize( ref tempNorm );

        normHeap[ i ] = tempNorm;

      }

      // Right column, rows 1 to 15, at index h * 17 + 16: the vertex stands in for its missing
      // right neighbor.
      for ( int h = 1; h < dim; h++ )
      {

        int i = ( h + 1 ) * Cloth.CHUNKVERTWIDTH - 1;

        var up = positionheap[ i - Cloth.CHUNKVERTWIDTH ];
        var down = positionheap[ i + Cloth.CHUNKVERTWIDTH ];
        var left = positionheap[ i - 1 ];
        var right = positionheap[ i ];

        Vector3 tempNorm = Vector3.Cross( left - right, up - down );
        MathUtil.Normalize( ref tempNorm );

        normHeap[ i ] = tempNorm;

      }

      // Top row, both corners included: the vertex replaces the missing up neighbor, and the cross
      // product order is swapped so the result faces the same side as interior normals. Together
      // with the other loops, all 289 normals are written.
      for ( int w = 0; w < Cloth.CHUNKVERTWIDTH; w++ ) //width
      {
        var i = w;

        var down = positionheap[ i + Cloth.CHUNKVERTWIDTH ];
        var point = positionheap[ i ];

        Vector3 left, right;

        if ( w == 0 )
        {
          left = point;
          right = positionheap[ i + 1 ];
        }
        else if ( w == dim )
        {
          left = positionheap[ i - 1 ];
          right = point;
        }
        else
        {
          left = positionheap[ i - 1 ];
          right = positionheap[ i + 1 ];
        }

        Vector3 normal = Vector3.Cross( down - point, left - right );
        MathUtil.Normalize( ref normal );

        normHeap[ i ] = normal;

      }

      // Bottom row, both corners included: the vertex stands in for the missing down neighbor.
      for ( int w = 0; w < Cloth.CHUNKVERTWIDTH; w++ ) //width
      {

        var i = w + ( Cloth.CHUNKVERTWIDTH - 1 ) * Cloth.CHUNKVERTWIDTH;

        var up = positionheap[ i - Cloth.CHUNKVERTWIDTH ];
        var point = positionheap[ i ];

        Vector3 left, right;

        if ( w == 0 )
        {
          left = point;
          right = positionheap[ i + 1 ];
        }
        else if ( w == dim )
        {
          left = positionheap[ i - 1 ];
          right = point;
        }
        else
        {
          left = positionheap[ i - 1 ];
          right = positionheap[ i + 1 ];
        }

        Vector3 normal = Vector3.Cross( left - right, up - point );
        MathUtil.Normalize( ref normal );

        normHeap[ i ] = normal;

      }

      cloth.MeshEnt.Mesh.Positions = positionheap;
      cloth.MeshEnt.Mesh.Normals = normHeap;

    }

  }

}
