/*
 * Tracks the gate props of a level. SetGates copies every prop whose category matches the gate
 * handle into a list of Gate records, and later calls read and mark that list by index. Each
 * frame, Update tints nearby gates and drives their particle emitters: dark for uncleansed gates,
 * green for cleansed ones. GetClosestGate or GetClosestUncleanGate find an index, PassThroughGate
 * tests a move across that gate's plane, and CleanseGate marks it, raising CleansedCount and
 * CleanseLevel. ExportData and ImportData move the per-gate cleansed flags to and from a GateData
 * array matched by list position, so SetGates must run first on the same prop order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    public class GateSystem
    {
        // Distance of 250 squared from camera to update
        private const float GateVisDistSq = 250 * 250;
        // Distance in which to see clenased gate
        private const float GateRadius = 2.4f;

        // Structures

        public struct Gate
        {
            /// <summary>
            /// Gate is a struct, so a changed field must be written back into Gates by index, as
            /// ImportData and CleanseGate do. PropEnt is a reference, so Update can change its Tint
            /// in place.
            /// </summary>
            public PropEntity PropEnt;
            public Vector3 Position;
            public Quaternion Rotation;
            public Quaternion OffsetRotation;
            /// <summary>
            /// The prop's X scale times GateRadius. PassThroughGate uses it as the radius of the
            /// crossing circle; for example, a scale of 2 gives 4.8.
            /// </summary>
            public float Scale;
            /// <summary>
            /// Copied from the prop. It ranks gates when computing CleanseLevel and
            /// CleanseLevelMax.
            /// </summary>
            public float Intensity;
            public bool Cleansed;
        }

        // Member variables

        private readonly Handle< string > GateCategory = new Handle<string>("Gate");

        // List of the gates
        public List< Gate > Gates;

        /// <summary>
        /// Number of gates marked cleansed. Only CleanseGate and ImportData raise it; Reset and
        /// ImportData set it back to zero.
        /// </summary>
        public int CleansedCount;

        // Level of gate intensity cleansed. Zero remaining enemies, all living get enemies stronger
        public float CleanseLevel;
        /// <summary>
        /// Highest Intensity among the gates found by the last SetGates. Reset leaves it unchanged.
        /// </summary>
        public float CleanseLevelMax;

        // Methods

        public GateSystem()
        {
            // 100 is only a starting capacity; the list grows past it.
            Gates = new List<Gate>(100);
            CleansedCount = 0;
            CleanseLevel = 0.0f;
            CleanseLevelMax = 0.0f;
        }

        public void Reset()
        {
            // Clears gates and progress but keeps CleanseLevelMax, which still holds the value
            // from the last SetGates until SetGates runs again.
            Gates.Clear();
            CleansedCount = 0;
            CleanseLevel = 0.0f;
        }

        /// <summary>
        /// Rebuilds Gates from scratch in the order of the world's prop list, so gate indices
        /// follow that order.
        /// </summary>
        public void SetGates( GameManager game, PropWorld props )
        {
            int propCount = props.Count;
            List<PropEntity> propList = props.PropEntities;

            Gates.Clear();

            // Starts at zero, so with no gates, or only zero or negative intensities, it stays 0.
            CleanseLevelMax = 0.0f;

            for ( int i = 0; i < propCount; i++ )
            {
                // A prop is a gate when its category ID equals the ID of the "Gate" handle.
                if ( game.Props.Get( propList[i].Prop ).Category.ID == GateCategory.ID )
                {
                    Gate gate = new Gate();

                    gate.PropEnt = propList[ i ];
                    gate.Position = propList[i].Spatial.Position;
                    gate.Rotation = propList[ i ].Spatial.Rotation;
                    // Only the X component of scale is used, so a non-uniformly scaled prop still
                    // gets a circular crossing radius.
                    gate.Scale = propList[ i ].Spatial.Scale.X * GateRadius;
                    float intensity = propList[i].Intensity;
                    // Every gate starts uncleansed; ImportData restores saved flags afterwards.
                    gate.Cleansed = false;
                    gate.Intensity = intensity;

                    if (CleanseLevelMax < intensity)
                    {
                        CleanseLevelMax = intensity;
                    }

                    Gates.Add(gate);
                }
            }
        }

        /// <summary>
        /// Writes one flag per gate in list order. An existing array that is long enough is reused,
        /// so entries past gateCount keep whatever they held.
        /// </summary>
        public void ExportData( ref GateData gateData )
        {
            int gateCount = Gates.Count;
            if ( (gateData.Cleansed == null) || ( gateData.Cleansed.Length < gateCount ) )
            {
                gateData.Cleansed = new bool[gateCount];
            }

            for ( int i = 0; i < gateCount; i++ )
            {
                gateData.Cleansed[i] = Gates[i].Cleansed;
            }
        }

        /// <summary>
        /// Rebuilds CleansedCount and CleanseLevel from the saved flags rather than from stored
        /// totals.
        /// </summary>
        public void ImportData( ref GateData gateData )
        {
            CleansedCount = 0;
            CleanseLevel = 0.0f;

            bool[] cleanseArray = gateData.Cleansed;
            if ( cleanseArray != null )
            {
                // Get the number that are cleansed. 
                int gateCount = cleanseArray.Length;

                // Not sure what happen if survive, there is gates, then get a number that is different from current number
                if ( gateCount > Gates.Count )
                {
                    // Saved flags beyond the current gate count are ignored. If the array is
                    // shorter, the remaining gates keep their present flag and are not counted.
                    gateCount = Gates.Count;
                }

                for ( int i = 0; i < gateCount; i++ )
                {
                    // Gates[i] returns a copy of the struct, so the changed copy has to be stored
                    // back for the list to change.
                    Gate g = Gates[i];
                    g.Cleansed = gateData.Cleansed[i];
                    Gates[ i ] = g;
                    float intensity = g.Intensity;

                    if ( g.Cleansed )
                    {
                        CleansedCount++;

                        // CleanseLevel becomes the highest intensity among cleansed gates. For
                        // example, with gates of intensity 0.3 and 0.7 both flagged, it is 0.7.
                        if (CleanseLevel < intensity)
                        {
                            CleanseLevel = intensity;
                        }
                    }
                }
            }
            else
            {
                // In case the map was never saved
                int gateCount = Gates.Count;
                // With no saved array, a fresh all-false array sized to the gate list is stored in
                // gateData.
                if ( ( gateData.Cleansed == null ) || ( gateData.Cleansed.Length < gateCount ) )
                {
                    gateData.Cleansed = new bool[gateCount];
                }
            }
        }

        /// <summary>
        /// Gates 250 units or more from position are skipped, so their tint and emitter keep
        /// whatever state they last had.
        /// </summary>
        public void Update( ParticleController controller, Vector3 position, RunTime runTime )
        {
            float time = runTime.FrameTime;

            int gateCount = Gates.Count;

            // Check if close to a gate.
            for ( int i = 0; i < gateCount; i++ )
            {
                // Check for proysmity to camera to make smokey torches
                float distSq = (position - Gates[i].Position).LengthSquared();

                if ( distSq < GateVisDistSq )
                {
                    float scale = distSq / GateVisDistSq;

                    if ( Gates[i].Cleansed == false )
                    {
                        Vector4 smokeColor = new Vector4(0.1f, 0.1f, 0.1f, 1.0f);

                        float adjInstensity = GateAdjustedIntensity( Gates[ i ].Intensity );
                        float invInstensity = 1.0f - adjInstensity;
                        invInstensity *= invInstensity;

                        // An uncleansed gate is drawn dark, and its emitter gets a grey colour.
                        Gates[i].PropEnt.Tint = smokeColor;
                        
                        // update gate emitter
                        controller.UpdateEmitter( time, Gates[ i ].PropEnt, new Vector4( 0.5f, 0.5f, 0.5f, 1.0f ) );
                    }
                    else
                    {
                        // Update cleared particle
                        Gates[i].PropEnt.Tint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
                        // A cleansed gate returns to the neutral tint, and its emitter gets a
                        // translucent green.
                        controller.UpdateEmitter( time, Gates[ i ].PropEnt, new Vector4( 0.6f, 1.0f, 0.6f, 0.3f ) );
                    }
                }
            }
        }

        /// <summary>
        /// Share of the highest gate intensity that lies above the current cleanse level. For
        /// example, intensity 0.8, CleanseLevel 0.4 and max 0.8 give 0.5.
        /// </summary>
        public float GateAdjustedIntensity(int index)
        {
            float ret = (Gates[ index ].Intensity - CleanseLevel) / CleanseLevelMax;
            return ret;
        }

        /// <summary>
        /// Subtracts only half the cleanse level and adds 0.01 to the divisor, so it stays finite
        /// when CleanseLevelMax is 0. For example, 0.8 with level 0.4 and max 0.8 gives 0.6 / 0.81
        /// ≈ 0.74.
        /// </summary>
        public float GateAdjustedIntensity( float intensity )
        {
            float ret = (intensity - ( CleanseLevel*0.5f )) / (CleanseLevelMax+0.01f);
            return ret;
        }

        // If false, check for -1. Use I to update scale, remove it as a gate, ...
        public bool GetClosestGate(float maxDistance, Vector3 position, out float distance, out int index)
        {
            // The search starts with maxDistance squared as the best, so only gates strictly
            // closer than maxDistance qualify, and a tie keeps the earlier index. When none
            // qualify, it returns false with index -1 and distance 0.
            index = -1;

            int gateCount = Gates.Count;
            distance = 0.0f;

            float closestDistSq = 0.0f;
            if (gateCount > 0)
            {
                closestDistSq = maxDistance * maxDistance;

                for (int i = 0; i < gateCount; i++)
                {
                    Vector3 posDiff = position - Gates[i].Position;
                    float currDistSq = posDiff.LengthSquared();

                    if ( closestDistSq > currDistSq )
                    {
                        closestDistSq = currDistSq;
                        index = i;
                    }
                }
            }

            bool ret = false;
            if (index >= 0)
            {
                // The loop compares squared distances; only the winning gate needs a square root.
                distance = (position - Gates[index].Position).Length();
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Same search as GetClosestGate, but cleansed gates are skipped, so it returns false when
        /// only cleansed gates lie in range.
        /// </summary>
        public bool GetClosestUncleanGate(float maxDistance, Vector3 position, out float distance, out int index)
        {
            index = -1;

            int gateCount = Gates.Count;
            distance = 0.0f;

            float closestDistSq = 0.0f;
            if (gateCount > 0)
            {
                closestDistSq = maxDistance * maxDistance;

                for (int i = 0; i < gateCount; i++)
                {
                    if (Gates[i].Cleansed == false)
                    {
                        Vector3 posDiff = position - Gates[i].Position;
                        float currDistSq = posDiff.LengthSquared();

                        if (closestDistSq > currDistSq)
                        {
                            closestDistSq = currDistSq;
                            index = i;
                        }
                    }
                }
            }

            bool ret = false;
            if (index >= 0)
            {
                distance = (position - Gates[index].Position).Length();
                ret = true;
            }

            return ret;
        }

        // If lastPosition causes it to cross from back to front then return true
        public bool PassThroughGate( int index, Vector3 lastPosition, Vector3 currentPosition)
        {
            // Get difference in position, check if close.
            // Get dot product of position with local y coordinate, if changes the sign pass through
            Vector3 gatePosition = Gates[index].Position;

            Vector3 lastdelta     = lastPosition - gatePosition;
            Vector3 currentdelta  = currentPosition - gatePosition;

            bool passedThrough = false;
            // The gate's local Y axis, rotated into world space, is the plane normal. A change of
            // sign in the dot product between the two positions means the move crossed the plane.
            // A point exactly on the plane counts as the front side.
            Vector3 normal = Vector3.Transform( Vector3.UnitY, Gates[ index ].Rotation );
            if ( Vector3.Dot(normal, lastdelta) >= 0.0f )
            {
                passedThrough = (Vector3.Dot(normal, currentdelta) < 0.0f);
            }
            else
            {
                passedThrough = (Vector3.Dot(normal, currentdelta) >= 0.0f);
            }

            if (passedThrough == true)
            {
                // Check distance from gate
                float gateScale = Gates[index].Scale;
                gateScale *= gateScale;

                // Distance is measured from the last position only and must be strictly under
                // Scale. For example, Scale 4.8 means a squared limit of 23.04.
                float distSq =  lastdelta.LengthSquared();

                return  ( distSq < gateScale );
            }

            return false;
        }

        /// <summary>
        /// A second call on a gate that is already cleansed changes nothing, so CleansedCount
        /// counts each gate once.
        /// </summary>
        public void CleanseGate(int index)
        {
            Gate gate = Gates[ index ];

            if (gate.Cleansed == false)
            {
                gate.Cleansed = true;
                CleansedCount++;

                // Stored back because gate is a copy of the struct.
                Gates[index] = gate;

                if (CleanseLevel < gate.Intensity)
                {
                    CleanseLevel = gate.Intensity;
                }
            }
        }
    }
}
