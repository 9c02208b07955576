using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Content data specification for a single particle group. A particle system has a list of particle groups
    /// of one or more types and can be serialized for editing in the game editor.
    /// </summary>
    public struct ParticleData
    {
        // Used material
        public string Material;

        // Group 
        public float ReleaseLife;
        public int ReleaseInitial;

        public float ReleaseRateMin;
        public float ReleaseRateMax;

        public float ReleaseParticleMin;
        public float ReleaseParticleMax;

        public Vector3 EmissionRadius;
        public Vector3 Offset;

        // Particle
        public Vector3 Direction;
        public float AngleRandom;

        public float SpeedMin;
        public float SpeedMax;

        public float LifeTimeMin;
        public float LifeTimeMax;

        public Vector2 SizeMin;
        public Vector2 SizeMax;
        public bool UniformScale;
        public bool ScaleEmission;

        // Alteration
        public Vector3 Acceleration;

        public float Turbulence;
        public float Drag;

        public float FadeIntensity;
        public float FadeInSpawn;

        public float GrowthRate;

        public float RotationMin;
        public float RotationMax;

        public float RotationSpeedMin;
        public float RotationSpeedMax;

        public bool VelocityAligned;
        public float MovementEmission;
        public float WindEffect;
    }
}
