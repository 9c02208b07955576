using System;
using ProjectB;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Stores a ParticleData loaded from storage
    /// </summary>
    public class ParticleType
    {
        /// <summary>
        /// Material to be applied to the particle type
        /// </summary>
        public Handle<Material> Material;

        /// <summary>
        /// Length of time particles from this emitter will be emitted
        /// </summary>
        public float ReleaseLife;

        /// <summary>
        /// Amount of particles to be released when the emitter first turns active
        /// </summary>
        public int ReleaseCountInitial;

        /// <summary>
        /// Min amount of particles that can be released per second
        /// </summary>
        public float ReleaseRateMin;

        /// <summary>
        /// Max amount of particles that can be release per second
        /// </summary>
        public float ReleaseRateMax;

        /// <summary>
        /// Min amount of particles to be emitted
        /// </summary>       
        public float ReleaseParticleMin;

        /// <summary>
        /// Max amount of particles to be emitted
        /// </summary>
        public float ReleaseParticleMax;

        /// <summary>
        /// particles will be emitted within the multiple of a sphere spawned at the emitters location. If zero they will be emitted in a point
        /// </summary>
        public Vector3 EmissionRadius;

        /// <summary>
        /// offset particle emission from Emitter's World Center
        /// </summary>
        public Vector3 Offset;

        /// <summary>
        /// Rotation signaling the direction of the emitter
        /// </summary>
        public Quaternion Direction;

        /// <summary>
        /// Angle randomization of particle emission in radians
        /// </summary>
        public float AngleRandom;

        /// <summary>
        /// Slowest particle speed
        /// </summary>
        public float SpeedMin;

        /// <summary>
        /// Fastest particle speed
        /// </summary>
        public float SpeedMax;

        /// <summary>
        /// Shortest particle life time in seconds
        /// </summary>
        public float LifeTimeMin;

        /// <summary>
        /// Longest Particle life time in seconds
        /// </summary>
        public float LifeTimeMax;

        /// <summary>
        /// Smallest initial particle size
        /// </summary>
        public Vector2 SizeMin;

        /// <summary>
        /// Largest Initial Particle size
        /// </summary>
        public Vector2 SizeMax;

        /// <summary>
        /// set if particles remain the same size (aspect ratio) through out it's life time
        /// </summary>
        public bool UniformScale;

        public bool ScaleEmission;

        public Vector3 Acceleration;

        public float Turbulence;

        public float Drag;

        public float FadeIntensity;

        public float FadeInSpawn;

        public float GrowthRate;

        /// <summary>
        /// Initial rotation of each added particle
        /// </summary>
        public float RotationMin;

        /// <summary>
        /// Initial rotation of each added particle
        /// </summary>
        public float RotationMax;

        /// <summary>
        /// Rotation speed of a particle
        /// </summary>
        public float RotationSpeedMin;

        /// <summary>
        /// Rotation speed of a particle
        /// </summary>
        public float RotationSpeedMax;

        public bool VelocityAligned;

        public float MovementEmission;

        public float WindFactor;

        /// <summary>
        /// Turns loaded data into its runtime form. Angles go from degrees to radians, Direction
        /// becomes a rotation and MovementEmission gets a floor. The other values are copied as
        /// they are.
        /// </summary>
        public ParticleType(ref ParticleData data)
        {
            Material = new Handle<Material>(data.Material);
            // The data field name differs: ReleaseInitial maps to ReleaseCountInitial.
            ReleaseCountInitial = data.ReleaseInitial;
            ReleaseRateMin = data.ReleaseRateMin;
            ReleaseRateMax = data.ReleaseRateMax;
            ReleaseParticleMin = data.ReleaseParticleMin;
            ReleaseParticleMax = data.ReleaseParticleMax;
            ReleaseLife = data.ReleaseLife;
            Acceleration = data.Acceleration;
            EmissionRadius = data.EmissionRadius;
            Offset = data.Offset;

            // data.Direction must be non-zero, because normalizing a zero vector gives NaN
            // components.
            Vector3 normal = data.Direction;
            normal.Normalize();
            // Rotation built between the normalized data direction and Vector3.UnitZ.
            Direction = MathUtil.CreateRotation(ref normal, Vector3.UnitZ);
            // 0.017453292 is pi/180, which converts degrees to radians. For example, 90 degrees
            // becomes about 1.5708.
            AngleRandom = data.AngleRandom * 0.017453292f;
            SpeedMax = data.SpeedMax;
            SpeedMin = data.SpeedMin;
            Turbulence = data.Turbulence;
            Drag = data.Drag;
            LifeTimeMax = data.LifeTimeMax;
            LifeTimeMin = data.LifeTimeMin;
            FadeIntensity = data.FadeIntensity;
            FadeInSpawn = data.FadeInSpawn;
            SizeMin = data.SizeMin;
            SizeMax = data.SizeMax;
            GrowthRate = data.GrowthRate;
            UniformScale = data.UniformScale;
            ScaleEmission = data.ScaleEmission;

            // Both rotation limits and both rotation speeds are stored in data in degrees and kept
            // here in radians.
            RotationMin = 0.017453292f*data.RotationMin;
            RotationMax = 0.017453292f*data.RotationMax;
            RotationSpeedMin = 0.017453292f*data.RotationSpeedMin;
            RotationSpeedMax = 0.017453292f*data.RotationSpeedMax;

            VelocityAligned = data.VelocityAligned;
            MovementEmission = data.MovementEmission;
            // Values at or below 0.0001, including zero and negatives, are replaced by a very
            // large value. Later code therefore never sees zero or a negative here.
            if (MovementEmission <= 0.0001f)
            {
                MovementEmission = 10000000;
            }
            // The data field name differs: WindEffect maps to WindFactor.
            WindFactor = data.WindEffect;
        }
    }
}
