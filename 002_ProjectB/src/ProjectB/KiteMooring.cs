/*
 * Keeps a list of mooring anchors taken from a prop world and answers distance queries against it.
 * SetMoorings rebuilds the list from the props and Reset empties it. UpdateClosestParticles drives
 * one particle emitter for each nearby anchor. GetClosestAnchor and GetIntersectingAnchor search
 * the same list by index, so an index they return or accept holds only until the list is rebuilt.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
  public class KiteMooring
  {
    public struct Anchor
    {
      public PropEntity PropEnt;
      public Vector3 Position;
      public Vector3 Up;
    }

    /// <summary>
    /// This is a squared radius of 100 units. Anchors beyond it get no emitter update at all.
    /// </summary>
    const float AnchorVisDistSq = (100*100);
        
    public List<Anchor> Anchors;

    readonly Handle<string> MooringCategory = new Handle<string>("Mooring");
        
    public KiteMooring()
    {
      Anchors = new List<Anchor>(100);
    }

    public void Reset()
    {
      Anchors.Clear();
    }

    public void UpdateClosestParticles(ParticleController controller, Vector3 position, RunTime runTime)
    {
      var frameTime = runTime.FrameTime;
      int numPropAnchors = Anchors.Count;
      for (int i = 0; i < numPropAnchors; ++i)
      {
        float distSq = (position - Anchors[i].Position).LengthSquared();
        if (distSq < AnchorVisDistSq)
        {
          // Between 5 and 100 units, scale falls from 1 to 0. At distSq 25, alpha is 1 and
          // distanceScale is (0+1)^2 = 1. At distSq 5012.5, scale is 0.5, alpha is 0.75 and
          // distanceScale is 1.5^2 = 2.25. Near 10000, alpha nears 0.5 and distanceScale nears 4.
          if (distSq > 25)
          {
            float scale = 1.0f-((distSq-25)/(AnchorVisDistSq-25));            
            float distanceScale = ((1-scale) + 1);
            distanceScale *= distanceScale;
            controller.UpdateEmitter(frameTime, Anchors[i].PropEnt,
              new Vector4(0.5f, 0.5f, 0.5f, 0.5f + scale * 0.5f),
              distanceScale);
          }
          else
          {
            // Within 5 units, alpha fades from 1 at the boundary to 0 on the anchor, and the
            // emitter is called without a distance scale.
            float alpha = distSq / 25;
            controller.UpdateEmitter(frameTime, Anchors[i].PropEnt,
              new Vector4(0.5f, 0.5f, 0.5f, alpha));
          }
        }
      }

    }
        
    public void SetMoorings(GameManager game, PropWorld props)
    {
      int numProps = props.Count;
      List<PropEntity> propEntitys = props.PropEntities;

      Anchors.Clear();

      for (int i = 0; i < numProps; ++i)
      {
        // Matching is by category ID, and anchors are added in prop order.
        if (game.Props.Get(propEntitys[i].Prop).Category.ID == MooringCategory.ID)
        {
          var anchorData = new Anchor();
          anchorData.PropEnt = propEntitys[i];

          anchorData.Position = propEntitys[i].Spatial.Position;
          anchorData.Up = Vector3.Transform(Vector3.UnitZ, propEntitys[i].Spatial.Rotation);
                    
          Anchors.Add(anchorData);
        }
      }
    }

    public bool GetClosestAnchor(float maxDistance, Vector3 position, int excludeIndex, out float distance, out int index)
    {
      index = -1;
      int numAnchors = Anchors.Count;
      distance = 0;

      // Distances are compared squared, and only anchors strictly nearer than maxDistance qualify.
      // For example, maxDistance 10 accepts an anchor at squared distance 64 and reports distance
      // 8.
      float closestDist2 = maxDistance * maxDistance;
      // A negative excludeIndex means there is no parent. Otherwise that anchor is skipped and
      // also constrains which candidates are valid.
      bool hasParent = excludeIndex >= 0;

      var dir = new Vector3();
      float parentDist2 = 0; 
      if (hasParent)
      {
        dir = position - Anchors[excludeIndex].Position;
        parentDist2 = dir.LengthSquared();
        if(parentDist2 > 0) dir.Normalize();
      }

      if (numAnchors > 0)
      {
        for (int i = 0; i < numAnchors; ++i)
        {
          if (i != excludeIndex)
          {
            var subDir = position - Anchors[i].Position;
            bool isValid = true;
            float dist = subDir.LengthSquared();
            if (hasParent)
            {
              dir = position - Anchors[excludeIndex].Position;
              // A candidate counts only if it lies on the far side of position from the parent,
              // which shows as a negative dot of the parent-to-position and candidate-to-position
              // vectors, or if it is nearer to position than the parent is.
              isValid = Vector3.Dot(dir, subDir) < 0 || parentDist2 > dist;
            }

            if (isValid && closestDist2 > dist)
            {
              closestDist2 = dist;
              index = i;
            }
          }
        }
      }

      bool hasAnchor = index >= 0;
      if (hasAnchor)
      {
        distance = (position - Anchors[index].Position).Length();
      }

      return hasAnchor;
    }

    public bool GetIntersectingAnchor(int anchorIndex, Vector3 position, out int index, out float distance)
    {
      var parentPos = Anchors[anchorIndex].Position;
      var dir = position - parentPos;
      float parentDist = dir.LengthSquared();
      dir.Normalize();
      int numAnchors = Anchors.Count;
      index = -1;
      distance = 0;
      for (int i = 0; i < numAnchors; ++i)
      {
        if (index != anchorIndex)
        {
          var subDir = Anchors[i].Position - parentPos;
          float dist = subDir.LengthSquared();
          if (parentDist < dist)
          {
            subDir.Normalize();
                      
            float dot = 0;
            Vector3.Dot(ref dir, ref subDir, out dot);
            // A dot above 0.99 puts the anchor within about 8 degrees of the ray from the parent
            // through position, and it must also be farther from the parent than position is. The
            // first such anchor in list order wins, not the nearest.
            if (dot > 0.99f)
            {
              index = i;
              break;
            }
          }
        }
      }

      bool hasAnchor = index >= 0;
      if (hasAnchor)
      {
        distance = (position - Anchors[index].Position).Length();
      }

      return hasAnchor;
    }
  }
}
