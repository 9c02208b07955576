/*
 * Owns a fixed pool of cloth patches and drives their per-frame update. Add, Remove, Contains and
 * Swap find cloths by parent spatial. Update estimates each active cloth's velocity and camera
 * distance and sorts the pool nearest first. It then hands interleaved slices to three
 * ClothProcessor workers on the thread pool, waits for them, and collects the nearest active
 * meshes into MeshEntities.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
  public class ClothSystem
  {

    /// <summary>
    /// Max cloth that can be stored.
    /// </summary>
    public const int MaxCloth = 197;

    /// <summary>
    /// Max cloth you'll ever update FULLY.
    /// </summary>
    public const int MaxClothsFullUpdate = 12;

    /// <summary>
    /// Max cloth you'll ever update WITHOUT indices
    /// </summary>
    public const int MaxClothsToUpdate = 24;

    private const int MaxVisible = 98;
    private List<Cloth> m_cloths;
    public List<MeshEntity> MeshEntities;

    ClothDistComparer m_clothCompararer;

    public int LastUpdateProcessTime;

    const int MaxClothProcessors = 3;
    ClothProcessor[] m_clothProcessors;
    EventPool m_events;

    public ClothSystem( BufferFactory bufferFactory )
    {

      m_cloths = new List<Cloth>( MaxCloth );
      MeshEntities = new List<MeshEntity>( MaxVisible );
      m_clothCompararer = new ClothDistComparer();

      // Every slot, GPU buffers included, is created up front; Add reuses slots and the list never
      // grows.
      for ( int i = 0; i < MaxCloth; i++ )
      {
        m_cloths.Add( new Cloth( ClothType.Sail, new Handle<Material>(), bufferFactory ) );
      }

      m_clothProcessors = new ClothProcessor[ MaxClothProcessors ];
      for ( int i = 0; i < MaxClothProcessors; i++ )
      {
        m_clothProcessors[ i ] = new ClothProcessor();
      }

      m_events = new EventPool();

      LastUpdateProcessTime = 0;

    }

    public void Add( Spatial parent, ClothType type, Handle<Material> material, Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, Vector3 bottomRight )
    {

      for ( int i = 0; i < MaxCloth; i++ )
      {
        var cloth = m_cloths[ i ];

        // Takes the first inactive slot; when every slot is active, the last slot is restarted and
        // its previous parent is dropped. Slot order changes with every sort.
        if ( ( cloth.ParentSpatial == null ) ||
             ( i == MaxCloth - 1 ) )
        {
          cloth.Start( parent, type, material, topLeft, topRight, bottomLeft, bottomRight );
          return;
        }

      }

    }

    public void Remove( Spatial parent )
    {

      // Clears every cloth with this parent, not just the first one found.
      for ( int i = 0; i < MaxCloth; i++ )
      {
        var cloth = m_cloths[ i ];

        if ( ( cloth.ParentSpatial != null ) &&
               ( cloth.ParentSpatial == parent ) )
        {
          cloth.ParentSpatial = null;
        }

      }

    }

    public bool Contains( Spatial parent )
    {

      for ( int i = 0; i < MaxCloth; i++ )
      {
        var cloth = m_cloths[ i ];

        if ( ( cloth.ParentSpatial != null ) &&
               ( cloth.ParentSpatial == parent ) )
        {
          return true;
        }

      }

      return false;
    }

    public void Swap( Spatial parent, Handle<Material> mat )
    {

      for ( int i = 0; i < MaxCloth; i++ )
      {
        var cloth = m_cloths[ i ];

        if ( ( cloth.ParentSpatial != null ) &&
               ( cloth.ParentSpatial == parent ) )
        {
          cloth.MeshEnt.Mesh.Material = mat;
        }

      }

    }

    public void Update( RunTime runTime, Spatial worldView, Vector3 wind, float windVariable )
    {

      m_clothCompararer.WorldPosition = worldView.Position;
      m_clothCompararer.WorldDirection = worldView.Forward;

      var clothCount = m_cloths.Count;

      for ( int i = 0; i < clothCount; i++ )
      {
        var cloth = m_cloths[ i ];

        if ( cloth.Active )
        {
          cloth.CalculateCameraDistance( worldView.Position, worldView.Forward );

          var newPos = cloth.ParentSpatial.Position;
          // Adding 0.01 keeps the divisor above zero when the frame time is zero. The estimate is
          // smoothed with factor FrameTime * 0.25, for example 0.004 at 0.016 seconds, so
          // LastVelocity changes slowly.
          var vel = ( newPos - cloth.LastPosition ) / ( runTime.FrameTime + 0.01f );
          cloth.LastVelocity = Vector3.Lerp( cloth.LastVelocity, vel, runTime.FrameTime * 0.25f );
          cloth.LastPosition = newPos;
        }

      }

      // The default sort uses Cloth.CompareTo on the distances computed above: cloths in front
      // come nearest first, and inactive or behind-camera cloths come last.
      m_cloths.Sort();

      float windLength = wind.Length();
      Vector3 windNorm = wind;
      MathUtil.Normalize( ref windNorm );

      // Processor i takes indices i, i + 3, i + 6 and so on, so the nearest cloths are spread
      // across all three workers.
      for ( int i = 0; i < MaxClothProcessors; i++ )
      {

        var cp = m_clothProcessors[ i ];
        // Each worker receives an event from the pool before it is queued and sets that event when
        // it finishes.
        m_events.NextEventWait( out cp.UpdateEvent );

        cp.Cloths = m_cloths;

        cp.StartIdx = i;
        cp.EndIdx = clothCount;
        cp.Step = MaxClothProcessors;

        cp.RunTime = runTime;

        cp.WindNorm = windNorm;
        cp.WindSpeed = windLength;
        cp.WindVariable = windVariable;
        cp.MaxClothsFullUpdate = MaxClothsFullUpdate;
        cp.MaxClothsToUpdate = MaxClothsToUpdate;
        cp.MaxVisible = MaxVisible;

        ThreadPool.QueueUserWorkItem( new WaitCallback( cp.Update ) );

      }

      // Blocks until the workers finish, because they read the sorted list and write the mesh data
      // gathered next.
      m_events.Wait();

      MeshEntities.Clear();

      // Only the first 98 sorted slots can become visible, and inactive ones among them are
      // skipped.
      for ( int i = 0; i < MaxVisible; i++ )
      {
        var cloth = m_cloths[ i ];
        if ( cloth.Active )
        {
          MeshEntities.Add( cloth.MeshEnt );
        }
      }

    }

  }

}
