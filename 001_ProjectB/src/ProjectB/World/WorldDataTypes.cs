using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Content data specification for a prop entity. A prop entity is a simple decorative world
    /// object that is not collidable or interactive at all.
    /// </summary>
    public struct PropEntityData
    {
        // Position of the prop entity
        public Vector3 Position;

        // Rotation of the prop entity
        public Quaternion Rotation;

        // Scale of the prop entity
        public Vector3 Scale;

        // Intensity of the prop entity for in game fading effects
        public float Intensity;

        // Reference ID of the prop entity used by the game server
        public uint PropID;
    }

    /// <summary>
    /// Content data specification for the decorative props of a game world. A prop world contains a number
    /// of prop entities and can be serialized for editing in the game editor.
    /// </summary>
    public struct PropWorldData
    {
        // List of prop entities
        public PropEntityData[] PropEntities;
    }

    /// <summary>
    /// Content data specification for the terrain layout. A terrain layout defines the height field as well
    /// as the surface normals and colors.
    /// </summary>
    public struct TerrainData
    {
        // Height field of the terrain
        public float[] Heights;

        // Surface normals of the terrain
        public Vector3[] Normals;

        // Surface colors of the terrain
        public Color[] Colors;
    }

    /// <summary>
    /// Content data specification for the train track to define the track running profile and generation.
    /// The track is defined as a node chain which is created from a set of individual nodes.
    /// </summary>
    public struct TrackData
    {
        // All track nodes
        public TrackNodeData[] Nodes;
    }

    /// <summary>
    /// Content data specification for a single train track node of a track. Each node has a link
    /// to the previous and next node in the track connection.
    /// </summary>
    public struct TrackNodeData
    {
        // Index of the track node used by the game server
        public int Index;

        // Previous track node link
        public int PrevHandle;

        // Next track node link
        public int NextHandle;

        // Previous track node branch link
        public int BranchPrevHandle;

        // Next track node branch link
        public int BranchNextHandle;

        // Previous track link
        public int LinkPrevHandle;

        // Next track link
        public int LinkNextHandle;

        // Allow forward link specification
        public bool ForwardNextLink;

        // Position of the track node
        public Vector3 Position;

        // Normal of the track node
        public Vector3 Normal;
    }

    /// <summary>
    /// Content data specification for a train including the car type definitions
    /// </summary>
    public struct TrainData
    {
        // Reference type ID of the cars
        public uint[] CarTypeID;
    }
}
