/*
 * Runs a fixed pool of trail emitters whose nodes share one set of parallel arrays in
 * PolytrailGroup. Each of the 80 entities owns a 60-slot slice of those arrays. CreatePolytrail
 * takes a free entity, or the one with least life left, then resets it and seeds its slice. Update
 * splits the entities into blocks of 20, runs one processor per block on the thread pool and waits
 * for all of them. Within a slice, the first slot holds the node pinned to the emitter, new nodes
 * go right after it, and older ones are shifted toward the end. Each processor steps its entities
 * at a fixed 1/30 s: it emits nodes by time and by distance moved, moves, grows and fades the live
 * nodes, and refits the entity's bound.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectB;
using System.Threading;

namespace ProjectB
{
  public class PolytrailController
  {
    public const int MaxProcessors = 4;
    public const int ProcessorGroups = 20;
    public const int MaxSystems = 80;   
    public const int NodesPerSystem = 60;   
    private const int MaxNodes      = MaxSystems * NodesPerSystem;   
    private const int SuggestedNodesPerProcesser = 1200;

    private GameManager                             Game;    
    public List<PolytrailEntity>                    PolytrailEntities;
    public PolytrailGroup                           PolytrailGroup;
    private PolytrailProcessor[]                    m_polytrailProcessors;    
    private EventPool                               m_events;
   
    public PolytrailController(GameManager game)
    {  
      Game = game;

      PolytrailEntities = new List<PolytrailEntity>(MaxSystems);
      for(int i=0; i<MaxSystems; i++)
      {
        // Entity i owns slots i*60 up to but not including i*60+60. For example, entity 2 owns 120
        // to 179.
        PolytrailEntities.Add(new PolytrailEntity(i, i*NodesPerSystem, i*NodesPerSystem + NodesPerSystem));
      }
      // 80 * 60 = 4800 slots, exactly enough for every entity's slice.
      PolytrailGroup = new PolytrailGroup(MaxNodes);    

      m_polytrailProcessors = new PolytrailProcessor[MaxProcessors];
      for (int t=0; t<MaxProcessors; t++)
      {
        m_polytrailProcessors[t] = new PolytrailProcessor();
        // All processors share the same list and arrays. They differ only in the index range
        // Update gives them each frame.
        m_polytrailProcessors[t].Entities = this.PolytrailEntities;
        m_polytrailProcessors[t].Group = this.PolytrailGroup;        
      }
      m_events          = new EventPool();
    }

    public void CreatePolytrail(Handle<PolytrailType> polytrailTypeHandle, Spatial parent)
    {
      this.CreatePolytrail(polytrailTypeHandle, parent, 1.0f);
    }

    public void CreatePolytrail(Handle<PolytrailType> polytrailTypeHandle, Spatial parent, float scale)
    {
      this.CreatePolytrail(polytrailTypeHandle, parent, Vector3.Zero, Quaternion.Identity, scale, Vector3.Zero);
    }

    public void CreatePolytrail(Handle<PolytrailType> polytrailTypeHandle, Vector3 position, Quaternion rotation)
    {
      this.CreatePolytrail(polytrailTypeHandle, null, position, rotation, 1.0f, Vector3.Zero);
    }

    public void CreatePolytrail(Handle<PolytrailType> polytrailTypeHandle, Vector3 position, Quaternion rotation, float scale)
    {
      this.CreatePolytrail(polytrailTypeHandle, null, position, rotation, scale, Vector3.Zero);
    }

    /// <summary>
    /// Returns the first inactive entity. If all are active, it returns the one with the smallest
    /// remaining LifeTime, which is then overwritten in place.
    /// </summary>
    private PolytrailEntity GetBestFree()
    {
      PolytrailEntity oldestEntity = PolytrailEntities[0];
      // Sentinel start value. If every active entity has LifeTime of 100000 or more, entity 0 is
      // reused.
      float oldestLifeTime = 100000;

      for (int i=0; i<MaxSystems; i++)
      {
        if (!PolytrailEntities[i].Active)
          return PolytrailEntities[i];
        else if (PolytrailEntities[i].LifeTime < oldestLifeTime)
        {
          oldestLifeTime = PolytrailEntities[i].LifeTime;
          oldestEntity = PolytrailEntities[i];
        }
      }
      return oldestEntity;
    }

    private PolytrailEntity CreatePolytrail(Handle<PolytrailType> polytrailTypeHandle, Spatial spatial, 
                                      Vector3 position, Quaternion rotation, float scale, Vector3 windVelocity)
    {
      PolytrailEntity entity = this.GetBestFree();

      entity.Active = true;
      entity.PolytrailTypeHandle = polytrailTypeHandle;
      PolytrailType polytrailType = Game.Polytrails.Get(polytrailTypeHandle);
      entity.PolytrailType = polytrailType;

      entity.TimeSinceEmission = 0;
      entity.NodeCount = 0;
      entity.LifeTime = polytrailType.ReleaseLife;
      entity.ParentSpatial = spatial;
      // Only trails attached to a parent stop emitting when that parent reference is cleared.
      entity.DieWithParent = spatial != null;
      entity.Offset = position + polytrailType.Offset;
      entity.WindVelocity = windVelocity;
      entity.Scale = scale;

      float[]     lifes     = PolytrailGroup.LifeLeft;
      float[]     lifeTimes = PolytrailGroup.LifeTimes;
      Vector3[]   velocities= PolytrailGroup.Velocities;
      Vector3[]   positions = PolytrailGroup.Positions;
      float[]     sizes     = PolytrailGroup.Sizes;
      float[]     opacities = PolytrailGroup.Opacities;

      int         startIdx  = entity.StartIndex;
      int         endIdx    = entity.EndIndex;

      Vector3 pos;
      Quaternion rot;
      // Works out the world emission point, so LastPosition starts there and the first movement
      // check measures from it.
      PolytrailProcessor.CalculateEmissionSpatials(entity, out pos, out rot);
      entity.LastPosition = pos;
      // Starting the timer at 1 s makes the first update emit a burst. Example: ReleaseRateMin 20
      // gives a 0.05 s interval, and 1 + 1/30 = 1.033 s yields 20 emissions with 0.033 s carried
      // over.
      entity.TimeSinceEmission = 1;

      // Slot StartIndex becomes the node pinned at the emitter, and NodeCount becomes at least 1.
      PolytrailProcessor.UpdateAttachedNode(ref entity.NodeCount, startIdx, polytrailType.LifeTimeMax, pos, polytrailType.SizeMin*scale, polytrailType.SizeMax*scale,
                                            lifes, lifeTimes, velocities, positions, sizes, opacities);

      // Initial burst of ReleaseCountInitial nodes. Their life is capped at the smaller of
      // LifeTimeMax and ReleaseLife, so they do not outlast the emitter.
      PolytrailProcessor.EmitPolytrailNodes(polytrailType.ReleaseCountInitial, ref entity.NodeCount, entity.PolytrailType.Nodes,
                                            startIdx, endIdx, MathUtil.Min(polytrailType.LifeTimeMax, entity.LifeTime),
                                            pos, polytrailType.EmissionRadius*scale, Vector3.Zero, rot, polytrailType.SpeedMin*scale, polytrailType.SpeedMax*scale, 
                                            polytrailType.AngleRandom, polytrailType.SizeMin*scale, polytrailType.SizeMax*scale,
                                            lifes, lifeTimes, velocities, positions, sizes, opacities);

      // A short 0.01 s step without emission moves the new nodes and fills in the entity's bound
      // before it is first drawn. Its return value is ignored, so the entity stays Active.
      PolytrailProcessor.UpdateSystem(0.01f, entity, false, 1, lifes, lifeTimes, velocities, positions, sizes, opacities);
      return entity;
    }

    public void Update(RunTime runTime, Camera camera)
    {
      float frameTime = runTime.FrameTime;
      int polySystemCount = PolytrailEntities.Count;
      // ProcessorGroups is used as the block size. With 80 entities this gives four blocks, 0-19,
      // 20-39, 40-59 and 60-79, one for each of the four processors. The blocks, and the array
      // slices they touch, do not overlap.
      for (int startIndex = 0, i = 0; i < ProcessorGroups && startIndex < polySystemCount; i++)
      {
        PolytrailProcessor process = m_polytrailProcessors[i];
        process.StartIndex = startIndex;
        startIndex += ProcessorGroups;
        process.EndIndex = startIndex - 1;
        process.FrameTime = frameTime;
        // Each processor receives an event before it is queued and sets it when its block is done.
        // m_events.Wait waits on these events, so the arrays are read only after every block has
        // finished.
        m_events.NextEventWait(out process.UpdateEvent);
        ThreadPool.QueueUserWorkItem(process.Update);
      }
      m_events.Wait();
    }

    private class PolytrailProcessor
    {
      /// <summary>
      /// Fixed simulation step. Each Update call runs at most one step per entity, however long the
      /// frame was.
      /// </summary>
      private const float UpdateDelta = 1 / 30.0f;
      public int StartIndex;
      public int EndIndex;
      public float FrameTime;
      public List<PolytrailEntity> Entities;
      public PolytrailGroup Group;
      public ManualResetEvent UpdateEvent;

      public void Update(Object obj)
      {
        float[] lifes = Group.LifeLeft;
        float[] lifeTimes = Group.LifeTimes;
        Vector3[] velocities = Group.Velocities;
        Vector3[] positions = Group.Positions;
        float[] sizes = Group.Sizes;
        float[] opacities = Group.Opacities;

        // EndIndex is inclusive, matching the start + 20 - 1 set by the controller.
        for (int a = StartIndex; a <= EndIndex; a++)
        {
          PolytrailEntity entity = Entities[a];

          if (entity.Active)
          {
            // Frame time builds up until a full step is due. Example at 20 fps: 0.05 s runs one
            // step and carries 0.0167 s. The next frame reaches 0.0667 s, runs one step and
            // carries 0.0333 s. The carry is capped at 1 s.
            float timeDelta = entity.TimeSinceLastUpdate + this.FrameTime; 

            if (timeDelta < UpdateDelta)
            {
              entity.TimeSinceLastUpdate = timeDelta;
              continue;
            }
            timeDelta -= UpdateDelta;
            if (timeDelta > 1) 
              timeDelta = 1;
            entity.TimeSinceLastUpdate = timeDelta;
            // LifeTime drops by the fixed step, not by the real frame time.
            float lifeRemaining = entity.LifeTime - UpdateDelta;
            entity.LifeTime = lifeRemaining;

            float lifeInterpolation = 1;

            bool emitTrail = true;
            // LifeTime at 0 or above: emit. Between -LifeTimeMin and 0: no emission. Below
            // -LifeTimeMin: no emission, and lifeInterpolation is 0.
            if (lifeRemaining < -entity.PolytrailType.LifeTimeMin)
            {
              emitTrail = false;
              lifeInterpolation = 0;
            }
            else if (lifeRemaining < 0)
            {
              emitTrail = false;
              lifeInterpolation = 1.001f + lifeRemaining/entity.PolytrailType.LifeTimeMin;
            }
            // An attached trail whose ParentSpatial has become null stops emitting.
            emitTrail = emitTrail && (!entity.DieWithParent || entity.ParentSpatial != null);
            bool stillLiving = UpdateSystem(UpdateDelta, entity, emitTrail, lifeInterpolation, lifes, lifeTimes, velocities, positions, sizes, opacities);
            // The entity stays active while it emits. After that, it stays active only while some
            // node still has life left.
            entity.Active = emitTrail ? true : stillLiving;
          }
        }
        UpdateEvent.Set();
      }

      /// <summary>
      /// Emits new nodes when emitTrail is set, then advances every current node and rebuilds the
      /// bound. It returns whether any node is still alive.
      /// </summary>
      public static bool UpdateSystem(float frameTime, PolytrailEntity entity, bool emitTrail, float lifeInterpolation, float[] lifes, float[] lifeTimes, Vector3[] velocities, Vector3[] positions, float[] sizes, float[] opacities)
      {
        int startIdx = entity.StartIndex;
        int endIdx = entity.EndIndex;
        PolytrailType type = entity.PolytrailType;
        float scale = entity.Scale;

        if (emitTrail)
        {
          float trailTime = entity.TimeSinceEmission + frameTime;
          // Example: ReleaseRateMin 10 gives a 0.1 s interval. A trailTime of 0.25 s yields 2
          // emissions, with 0.05 s kept for the next step.
          float emissionInterval = 1 / type.ReleaseRateMin;
          int emissionCount = 0;
          while (trailTime > emissionInterval)
          {
            trailTime -= emissionInterval;
            emissionCount++;
          }
          entity.TimeSinceEmission = trailTime;

          Vector3 pos;
          Quaternion rot;
          CalculateEmissionSpatials(entity, out pos, out rot);
          // The pinned node is rewritten each step, so the trail's head always sits at the
          // emitter.
          UpdateAttachedNode(ref entity.NodeCount, startIdx, type.LifeTimeMax, pos, 
                                type.SizeMin*scale, type.SizeMax*scale,
                                lifes, lifeTimes, velocities, positions, sizes, opacities);
          // Points from the current emission point back to the last one. EmitPolytrailNodes
          // spreads the new nodes along it.
          Vector3 travelVector = entity.LastPosition - pos;
          float travelDist = travelVector.Length();
          int movementCount = 0;
          // Example: MovementEmission 0.5 and a travel of 1.6 give 3 movement emissions.
          if (travelDist > type.MovementEmission)
          {
            while (travelDist > type.MovementEmission)
            {
              travelDist -= type.MovementEmission;
              movementCount++;
            }
            // LastPosition moves only once the travel passes the threshold. Slow movement
            // therefore adds up across steps instead of being lost.
            entity.LastPosition = pos;
          }
          else
            travelVector = Vector3.Zero;

          // The larger of the time-based and distance-based counts is used, not their sum.
          if (movementCount > emissionCount)
            emissionCount = movementCount;

          // Node life is capped by the emitter's remaining LifeTime, so nodes emitted late expire
          // along with it.
          if (emissionCount > 0)
            EmitPolytrailNodes(emissionCount, ref entity.NodeCount, entity.PolytrailType.Nodes,
                                startIdx, endIdx, MathUtil.Min(type.LifeTimeMax, entity.LifeTime),
                                pos, type.EmissionRadius*scale, travelVector, rot, type.SpeedMin*scale, type.SpeedMax*scale, type.AngleRandom,
                                type.SizeMin*scale, type.SizeMax*scale, lifes, lifeTimes, velocities, positions, sizes, opacities);
        }

        float growthDelta = type.GrowthRate*frameTime*scale;
        Vector3 accelDelta = type.Acceleration*scale;
        float turbulence = entity.PolytrailType.Turbulence;
        // One random turbulence value per axis per step. It is shared by every node of this entity
        // in that step.
        accelDelta.X = (accelDelta.X + MathUtil.Rand(-turbulence, turbulence))*frameTime*scale;
        accelDelta.Y = (accelDelta.Y + MathUtil.Rand(-turbulence, turbulence))*frameTime*scale;
        accelDelta.Z = (accelDelta.Z + MathUtil.Rand(-turbulence, turbulence))*frameTime*scale;   
        // Per-step velocity multiplier. Example: Drag 3 at 1/30 s gives 0.9.
        float dragDelta = 1 - (entity.PolytrailType.Drag * frameTime);
        Vector3 minPos;
        Vector3 maxPos;
        bool isSystemActive;
        // Only the first NodeCount slots of the slice are stepped. The rest of the slice is
        // ignored.
        UpdatePolytrails(frameTime, startIdx, startIdx + entity.NodeCount, ref accelDelta, growthDelta, dragDelta, type.FadeIntensity, lifes, lifeTimes,
                                              velocities, positions, sizes, opacities, out minPos, out maxPos, out isSystemActive);
                                      
        // The bound is a sphere around the box: its center is the box midpoint and its radius is
        // half the box diagonal.
        Vector3 boundCenter = (maxPos + minPos) * 0.5f;              
        float boundRadius;
        Vector3.Distance(ref maxPos, ref minPos, out boundRadius);
        boundRadius *= 0.5f;        
        entity.Bound.Offset = boundCenter;
        entity.Bound.Radius = boundRadius;
        entity.Bound.Height = boundRadius;

        return isSystemActive;
      }

      /// <summary>
      /// Attached: the scaled offset is rotated by the parent's rotation and added to the parent's
      /// position, and the rotation is the parent's. Unattached: Offset is used as the world
      /// position, with identity rotation.
      /// </summary>
      public static void CalculateEmissionSpatials(PolytrailEntity entity, out Vector3 position, out Quaternion rotation)
      {
        Vector3 offset = entity.Offset*entity.Scale;
        Quaternion rotationFinal = Quaternion.Identity;
        if (entity.ParentSpatial != null)
        {
          Quaternion parentRotation = entity.ParentSpatial.Rotation;
          Vector3.Transform(ref offset, ref parentRotation, out offset);
          offset = entity.ParentSpatial.Position + offset;

          Quaternion.Multiply(ref parentRotation, ref rotationFinal, out rotationFinal);
          rotationFinal.Normalize();
        }
        else
          offset = entity.Offset;

        position = offset;
        rotation = rotationFinal;
      }

      /// <param name="minPos">Minimum point of trail bound</param>
      /// <param name="maxPos">Maximum point of trail bound</param>
      /// <param name="activeSystem">True if system still active</param>
      public static void UpdatePolytrails(float frameTime, int startIdx, int endIndex, ref Vector3 accelDelta, float growthDelta, float dragDelta, float fadeIntensity, 
        float[] lifes, float[] lifeTimes, Vector3[] velocities, Vector3[] positions, float[] sizes, float[] opacities, out Vector3 minPos, out Vector3 maxPos, out bool activeSystem)
      {
        // If no node in the range has life left, activeSystem stays false and both bound corners
        // stay at zero.
        activeSystem = false;
        minPos = new Vector3();
        maxPos = new Vector3();
        for (int a = startIdx; a < endIndex; a++)
        {
          float life = lifes[a];

          // Update lifetime of polytrail
          life -= frameTime;
          // Tiny remainders snap to 0, so a node counts as dead at the same step it would reach
          // 0.001.
          if (life < 0.001f)
            life = 0;
          lifes[a] = life;

          // Update age factors
          Vector3 velocity = velocities[a];
          {
            // Velocity is updated before position, so this step's move already uses the new
            // velocity.
            velocity.X = (velocity.X * dragDelta) + accelDelta.X;
            velocity.Y = (velocity.Y * dragDelta) + accelDelta.Y;
            velocity.Z = (velocity.Z * dragDelta) + accelDelta.Z;
            velocities[a] = velocity;
          }

          // Update polytrail position
          Vector3 deltaPos = new Vector3();
          deltaPos.X = velocity.X * frameTime;
          deltaPos.Y = velocity.Y * frameTime;
          deltaPos.Z = velocity.Z * frameTime;

          Vector3 position = positions[a];
          position.X += deltaPos.X;
          position.Y += deltaPos.Y;
          position.Z += deltaPos.Z;
          positions[a] = position;
          
          float size = sizes[a];
          // GrowthRate may be negative. A shrinking node stops at size 0.
          size += growthDelta;
          if (size < 0) size = 0;
          sizes[a] = size;
          
          // life * lifeTimes is the fraction of life left, from 1 down to 0, mapped into
          // fadeIntensity up to about 1. Example: fadeIntensity 0.2 at half life gives 0.5 * 0.801
          // + 0.2 = 0.6005.
          float opacity = life * lifeTimes[a];
          opacity = (opacity * (1.001f - fadeIntensity)) + fadeIntensity;
          opacities[a] = opacity;

          // The box starts at the first live node. After that, every later node in the range
          // widens it, live or not, each padded by its size.
          if (activeSystem)
          {
            minPos.X = (position.X - size) < minPos.X ? (position.X - size) : minPos.X;
            minPos.Y = (position.Y - size) < minPos.Y ? (position.Y - size) : minPos.Y;
            minPos.Z = (position.Z - size) < minPos.Z ? (position.Z - size) : minPos.Z;

            maxPos.X = (position.X + size) > maxPos.X ? (position.X + size) : maxPos.X;
            maxPos.Y = (position.Y + size) > maxPos.Y ? (position.Y + size) : maxPos.Y;
            maxPos.Z = (position.Z + size) > maxPos.Z ? (position.Z + size) : maxPos.Z;
          }
          else if (life > 0)
          {
            activeSystem = true;
            minPos = new Vector3(position.X - size, position.Y - size, position.Z - size);
            maxPos = new Vector3(position.X + size, position.Y + size, position.Z + size);
          }
        }
      }

      public static void UpdateAttachedNode(ref int nodeCount, int idx, float lifeTimeMax, Vector3 position, float sizeMin, float sizeMax,
        float[] lifes, float[] lifeTimes, Vector3[] velocities, Vector3[] positions, float[] sizes, float[] opacities)
      {
        if (nodeCount == 0)
          nodeCount = 1;

        {
          // A reciprocal is stored so that opacity can use a multiply: life * lifeTimes gives the
          // fraction of life left.
          lifeTimes[idx] = 1.0f / lifeTimeMax;
          lifes[idx] = lifeTimeMax;
          sizes[idx] = (sizeMin + sizeMax) * 0.5f;
          velocities[idx] = Vector3.Zero;
          positions[idx] = position;
          opacities[idx] = 1;
        }
      }

      /// <summary>
      /// Shifts the existing nodes up by count slots, then writes count fresh nodes just after the
      /// pinned slot. Newest nodes sit nearest the emitter, and the oldest fall off the end of the
      /// range.
      /// </summary>
      public static void EmitPolytrailNodes(int count, ref int nodeCount, int maxNodes, int startIdx, int endIdx, float lifeTimeMax, Vector3 position, Vector3 emissionRadius, Vector3 travelVector,
        Quaternion direction, float speedMin, float speedMax, float emissionAngle, float sizeMin, float sizeMax,
        float[] lifes, float[] lifeTimes, Vector3[] velocities, Vector3[] positions, float[] sizes, float[] opacities)
      {
        if(count == 0)  
          return;
        // Never emit more than maxNodes in one call.
        if (count > maxNodes)
          count = maxNodes;
        // Last slot to keep after the shift. Example: maxNodes 60, nodeCount 58 and count 5 give
        // 62, cut to 59. The oldest nodes past it are dropped, and nodeCount ends at 60.
        int overwriteIdx = nodeCount + count - 1;
        if (overwriteIdx >= maxNodes)       // Are we overfilled?  If so, overwrite the last element.
          overwriteIdx = maxNodes - 1;
        else if (overwriteIdx == 1)       // If we just created our first node                                      
          overwriteIdx = 2;                 // Don't overwrite the first element      
        overwriteIdx += startIdx;
        int newIdx = startIdx + count;
        // Copies run from the top down, so each source slot is read before the shift overwrites
        // it.
        for (int a = overwriteIdx; a >= newIdx; a--)
          lifes[a] = lifes[a - count];
        for (int a = overwriteIdx; a >= newIdx; a--)
          lifeTimes[a] = lifeTimes[a - count];
        for (int a = overwriteIdx; a >= newIdx; a--)
          velocities[a] = velocities[a - count];
        for (int a = overwriteIdx; a >= newIdx; a--)
          positions[a] = positions[a - count];
        for(int a = overwriteIdx; a>= newIdx; a--)
          sizes[a] = sizes[a-count];
        for (int a = overwriteIdx; a >= newIdx; a--)
          opacities[a] = opacities[a - count];

        // Each new node starts one share of the travel further along, so a burst fills the gap
        // back toward the last emission point.
        travelVector /= (float)count;
        // New nodes go into start+1 up to start+count. The loop also stops at endIdx.
        for (int emissionNum = count, a = startIdx + 1; a < endIdx && emissionNum > 0; emissionNum--, a++)
        {
          {
            // Create polytrail       
            float life = lifeTimeMax;
            lifeTimes[a] = 1.0f / life;
            lifes[a] = life;
      
            Quaternion newRot;
            // A random yaw and roll within plus or minus emissionAngle, applied on top of the
            // emitter's rotation, tilt the base +Y direction.
            Quaternion.CreateFromYawPitchRoll(MathUtil.Rand(-emissionAngle, emissionAngle), 0, MathUtil.Rand(-emissionAngle, emissionAngle), out newRot);
            newRot = Quaternion.Multiply(direction, newRot);
            newRot.Normalize(); 
            Vector3 vel = Vector3.UnitY;
            Vector3.Transform(ref vel, ref newRot, out vel);
            float velMag = MathUtil.Rand(speedMin, speedMax);
            vel.X = vel.X * velMag;
            vel.Y = vel.Y * velMag;
            vel.Z = vel.Z * velMag;
            velocities[a] = vel;
           
            // A random point inside a box of half-size emissionRadius, rotated with the emitter
            // and placed at the current position.
            Vector3 pos = new Vector3(emissionRadius.X * MathUtil.Rand(-1f, 1f), emissionRadius.Y * MathUtil.Rand(-1f, 1f), emissionRadius.Z * MathUtil.Rand(-1f, 1f));
            Vector3.Transform(ref pos, ref direction, out pos);
            pos.X += position.X;
            pos.Y += position.Y;
            pos.Z += position.Z;
            
            positions[a] = pos;

            position += travelVector;
            sizes[a] = MathUtil.Rand(sizeMin, sizeMax);
            opacities[a] = 1;
          }
        }
        // Clamped because the shift has already dropped any nodes beyond maxNodes.
        nodeCount += count;
        if (nodeCount > maxNodes)
          nodeCount = maxNodes;
      }
    }
  }
}
