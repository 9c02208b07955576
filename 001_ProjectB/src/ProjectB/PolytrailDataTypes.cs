using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Content data specification for a single polytrail group. A particle system has a list of polytrail groups
    /// of one or more types and can be serialized for editing in the game editor.
    /// </summary>
    public struct PolytrailData
    {
        // Used material
        public string Material;

        // Group 
        public float ReleaseLife;

        public int Nodes;
        public float ReleaseRate;
        public float SectionLength;

        public Vector3 Offset;

        // Particle
        public Vector3 Direction;
        public float AngleRandom;

        public float SpeedMin;
        public float SpeedMax;

        public float LifeTimeMin;
        public float LifeTimeMax;

        public float SizeMin;
        public float SizeMax;
        public bool UniformScale;

        // Alteration
        public Vector3 Acceleration;

        public float Turbulence;
        public float Drag;

        public float FadeIntensity;

        public float GrowthRate;

        public float MovementEmission;
        public float WindEffect;
    }
}
