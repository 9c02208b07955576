/*
 * Runs a fixed pool of particle systems (ParticleEntity), each owning its own 100-slot slice of
 * the shared ParticleGroup arrays. Emitter props count down ParticleTime and call CreateParticle,
 * which claims a free system (or the one with the least LifeTime left), clears its slice, emits an
 * initial burst and runs one tiny update. Each frame, Update splits the systems into contiguous
 * ranges, one per ParticleProcessor, and queues each range on the thread pool. It then blocks on
 * m_events until the processors signal. Each processor advances its systems in fixed 1/60 s steps
 * through UpdateSystem, which emits new particles (EmitParticles), moves existing ones
 * (UpdateParticles) and refreshes the system's bounding sphere.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Threading;

namespace ProjectB
{
    public class ParticleController
    {
        /// <summary>
        /// 4 processors × 40 groups gives 160 systems. At 100 particles each that is 16000 particle
        /// slots in ParticleGroup, about 4000 per processor.
        /// </summary>
        public const int MaxProcessors = 4;
        public const int ProcessorGroups = 40;
        public const int MaxParticlesSystems = ParticleController.ProcessorGroups * MaxProcessors;
        public const int ParticlesPerSystem = 100;

        private const int MaxParticles = ParticleController.MaxParticlesSystems * ParticleController.ParticlesPerSystem;
        private const int SuggestedParticlesPerProcesser = MaxParticles / MaxProcessors;

        private GameManager Game;

        /// <summary>
        /// System i owns particle indices [i*100, i*100+100), so no two systems write the same
        /// ParticleGroup slots.
        /// </summary>
        public List<ParticleEntity> ParticleEntities;

        /// <summary>
        /// Shared structure-of-arrays storage (alive flags, life, positions, etc.) for every
        /// particle of every system.
        /// </summary>
        public ParticleGroup ParticleGroup;

        ParticleProcessor[] m_particleProcessors;
        

        /// <summary>
        /// Scratch list for the wind lookup when CreateParticle runs UpdateSystem on the calling
        /// thread. Each processor has its own list, so threads do not share this one.
        /// </summary>
        private List<WindSystem.WindEntity> WindRegion;

        EventPool m_events;

        public ParticleController(GameManager game)
        {
            this.Game = game;

            this.ParticleEntities = new List<ParticleEntity>(MaxParticlesSystems);

            for (int i = 0; i < MaxParticlesSystems; i++)
            {
                this.ParticleEntities.Add(new ParticleEntity(i, i * ParticlesPerSystem, i * ParticlesPerSystem + ParticlesPerSystem));
            }

            this.ParticleGroup = new ParticleGroup(MaxParticles);

            this.m_particleProcessors = new ParticleProcessor[MaxProcessors];
            for (int i = 0; i < MaxProcessors; i++)
            {
                this.m_particleProcessors[i] = new ParticleProcessor();
                this.m_particleProcessors[i].Entities = this.ParticleEntities;
                this.m_particleProcessors[i].Group = this.ParticleGroup;
                this.m_particleProcessors[i].WindRegion = new List<WindSystem.WindEntity>(ParticlesPerSystem);
            }


            this.WindRegion = new List<WindSystem.WindEntity>(ParticlesPerSystem);


            this.m_events = new EventPool();
        }

        /// <summary>
        /// Emits one system for every prop in the list, ignoring its countdown, and then restarts
        /// the countdown at the type's ReleaseLife. Props whose particle type is not found are
        /// skipped.
        /// </summary>
        public void ForceEmission(RunTime runTime, List<PropEntity> propEnts)
        {
            int count = propEnts.Count;
            for (int i = 0; i < count; i++)
            {
                PropEntity propEnt = propEnts[i];
                Prop prop = Game.Props.Get(propEnts[i].Prop);
                ParticleType particleType = this.Game.Particles.Get(prop.Particle);
                if (particleType == null)
                {
                    continue;
                }
                CreateParticle(prop.Particle, propEnts[i].Spatial);
                propEnt.ParticleTime = (particleType.ReleaseLife);
            }
        }

        /// <summary>
        /// ParticleTime is a countdown in seconds. When it would reach zero this frame, the prop
        /// emits one system and the timer restarts at ReleaseLife. The leftover fraction of the
        /// frame is not carried over. Example: ReleaseLife 2 and frames of 0.016 s give one
        /// emission roughly every 2 s.
        /// </summary>
        public void UpdateEmitters(RunTime runTime, List<PropEntity> propEnts)
        {
            float dt = runTime.FrameTime;
            int count = propEnts.Count;
            for (int i = 0; i < count; i++)
            {
                PropEntity propEnt = propEnts[i];
                if (propEnt.ParticleTime <= dt)
                {
                    Prop prop = Game.Props.Get(propEnts[i].Prop);
                    ParticleType particleType = this.Game.Particles.Get(prop.Particle);
                    // Skipping here leaves the timer unchanged, so the prop tries again next
                    // frame.
                    if (particleType == null)
                    {
                        continue;
                    }
                    CreateParticle(prop.Particle, propEnts[i].Spatial);
                        propEnt.ParticleTime = (particleType.ReleaseLife);
                }
                else
                {
                    propEnt.ParticleTime -= dt;
                }
            }
        }
        
        /// <summary>
        /// Single-prop form of UpdateEmitters with a colour tint and a scale of 1.
        /// </summary>
        public void UpdateEmitter(float frameTime, PropEntity propEnt, Vector4 tint)
        {
            UpdateEmitter(frameTime, propEnt, tint, 1);
        }

        /// <summary>
        /// Same countdown as UpdateEmitters, but the new system gets the given scale and tint and
        /// stays attached to the prop's Spatial.
        /// </summary>
        public void UpdateEmitter(float frameTime, PropEntity propEnt, Vector4 tint, float scale)
        {
            if (propEnt.ParticleTime <= frameTime)
            {
                Prop prop = Game.Props.Get(propEnt.Prop);
                ParticleType particleType = this.Game.Particles.Get(prop.Particle);
                if (particleType == null)
                {
                    return;
                }
                CreateParticle(prop.Particle, propEnt.Spatial, scale, tint);
                propEnt.ParticleTime = (particleType.ReleaseLife);
            }
            else
            {
                propEnt.ParticleTime -= frameTime;
            }
        }

        /// <summary>
        /// Wind-aware variant that uses the prop's Spatial.Scale.X as the emission scale and hands
        /// the WindSystem to the new system so its particles pick up wind velocity.
        /// </summary>
        public void UpdateEmitter(float frameTime, PropEntity propEnt, WindSystem wind, Vector4 tint)
        {
            if (propEnt.ParticleTime <= frameTime)
            {
                Prop prop = Game.Props.Get(propEnt.Prop);
                ParticleType particleType = this.Game.Particles.Get(prop.Particle);
                if (particleType == null)
                {
                    return;
                }
                CreateParticle(prop.Particle, propEnt.Spatial, Vector3.Zero, new Quaternion(0, 0, 0, 1), propEnt.Spatial.Scale.X, tint, wind);
                propEnt.ParticleTime = (particleType.ReleaseLife);
            }
            else
            {
                propEnt.ParticleTime -= frameTime;
            }
        }

        /// <summary>
        /// Overloads taking a Spatial attach the system to that parent: emission follows the
        /// parent's position and rotation, and emission stops once the parent reference becomes
        /// null.
        /// </summary>
        public void CreateParticle(Handle<ParticleType> particleTypeHandle, Spatial parent)
        {
            CreateParticle(particleTypeHandle, parent, 1);
        }

        public void CreateParticle(Handle<ParticleType> particleTypeHandle, Spatial parent, float scale)
        {
            CreateParticle(particleTypeHandle, parent, Vector3.Zero, new Quaternion(0, 0, 0, 1), scale, new Vector4(1, 1, 1, 1), null);
        }

        public void CreateParticle(Handle<ParticleType> particleTypeHandle, Spatial parent, float scale, Vector4 tint)
        {
            CreateParticle(particleTypeHandle, parent, Vector3.Zero, new Quaternion(0, 0, 0, 1), scale, tint, null);
        }

        /// <summary>
        /// Overloads taking a position and rotation create a free-standing system placed in world
        /// space, with no parent and white tint unless one is given.
        /// </summary>
        public void CreateParticle(Handle<ParticleType> particleTypeHandle, Vector3 position, Quaternion rotation)
        {
            CreateParticle(particleTypeHandle, null, position, rotation, 1, new Vector4(1, 1, 1, 1), null);
        }

        public void CreateParticle(Handle<ParticleType> particleTypeHandle, Vector3 position, Quaternion rotation, float scale, Vector4 tint)
        {
            CreateParticle(particleTypeHandle, null, position, rotation, scale, tint, null);
        }

        /// <summary>
        /// Returns the first inactive system. If all 160 are active, it returns the one with the
        /// smallest LifeTime, and that system is reused with its particles wiped. LifeTime goes
        /// negative after a system stops emitting, so a system that is fading out is preferred over
        /// one that is still emitting.
        /// </summary>
        private ParticleEntity GetBestFree()
        {
            float lifeTime = 100000;
            ParticleEntity bestFree = ParticleEntities[0];
            for (int i = 0; i < MaxParticlesSystems; i++)
            {
                if (!ParticleEntities[i].Active)
                {
                    return ParticleEntities[i];
                }

                if (ParticleEntities[i].LifeTime < lifeTime)
                {
                    lifeTime = ParticleEntities[i].LifeTime;
                    bestFree = ParticleEntities[i];
                }
            }
            return bestFree;
        }

        /// <summary>
        /// Does the real work of every public CreateParticle overload. The type handle must
        /// resolve, because its fields are read without a null check.
        /// </summary>
        private ParticleEntity CreateParticle(Handle<ParticleType> particleTypeHandle, Spatial spatial, Vector3 position, Quaternion rotation, float scale, Vector4 tint, WindSystem wind)
        {
            ParticleEntity entity = this.GetBestFree();

            entity.Active = true;

            entity.ParticleTypeHandle = particleTypeHandle;
            ParticleType particleType = this.Game.Particles.Get(particleTypeHandle);
            entity.ParticleType = particleType;


            entity.TimeSinceEmission = 0;

            entity.LifeTime = particleType.ReleaseLife;

            entity.ParentSpatial = spatial;
            entity.DieWithParent = (spatial != null);

            entity.Offset = position + particleType.Offset;
            // The caller's rotation is combined with the type's base Direction. For parented
            // systems, CalculateEmissionSpatials later prepends the parent's rotation.
            entity.Rotation = rotation * particleType.Direction;
            entity.RotationSpeed = MathUtil.Rand(particleType.RotationSpeedMin, particleType.RotationSpeedMax);

            entity.Wind = wind;

            entity.VelocityAligned = particleType.VelocityAligned;

            entity.Scale = scale;

            entity.Tint = tint;

            bool[] alive = ParticleGroup.Alive;
            float[] lifeLeft = ParticleGroup.LifeLeft;
            float[] lifeTimes = ParticleGroup.LifeTimes;
            Vector3[] velocities = ParticleGroup.Velocities;
            Vector3[] positions = ParticleGroup.Positions;
            Vector2[] sizes = ParticleGroup.Sizes;
            float[] rotations = ParticleGroup.Rotations;
            float[] opacities = ParticleGroup.Opacities;

            int start = entity.StartIndex;
            int end = entity.EndIndex;
            // Kills whatever particles a reused system still had in its slice, so the new system
            // starts empty.
            for (int i = start; i < end; i++)
            {
                alive[i] = false;
            }

            Vector3 offset;
            Quaternion orientation;
            ParticleProcessor.CalculateEmissionSpatials(entity, out offset, out orientation);

            // LastPosition starts at the emission point, so the first UpdateSystem sees no
            // movement and emits no movement-based particles.
            entity.LastPosition = offset;
            entity.TimeSinceEmission = (1f / 100f);

            // With ScaleEmission, scale later drives the emission rate (scale squared) instead of
            // particle size and speed, so the initial burst is not enlarged. Setting scale to 1
            // here also leaves the burst's emission radius unscaled.
            if (particleType.ScaleEmission)
            {
                scale = 1;
            }
            ParticleProcessor.EmitParticles(particleType.ReleaseCountInitial,
                ref entity.LastEmissionIndex, start, end,
                particleType.LifeTimeMin, particleType.LifeTimeMax,
                offset,
                particleType.EmissionRadius * scale,
                new Vector3(),
                orientation,
                entity.Wind,
                particleType.SpeedMin * scale, particleType.SpeedMax * scale,
                particleType.AngleRandom,
                particleType.RotationMin, particleType.RotationMax,
                particleType.SizeMin * scale, particleType.SizeMax * scale,
                particleType.UniformScale,
                alive, lifeLeft, lifeTimes,
                velocities, positions, sizes, rotations, opacities);

            // One 1 ms step with emission off runs the burst through UpdateParticles once. This
            // sets opacities and gives the system a valid Bound before the first frame update.
            ParticleProcessor.UpdateSystem((1f / 1000f), entity, WindRegion, false, 1f, alive, lifeLeft, lifeTimes,
                velocities, positions, sizes, rotations, opacities);

            return entity;
        }

        /// <summary>
        /// Traced with 160 systems: i=0 covers 0..39, i=1 covers 40..79, i=2 covers 80..119 and i=3
        /// covers 120..159. Then start reaches 160 and the loop ends, so exactly the four
        /// processors are used. EndIndex is inclusive.
        /// </summary>
        public void Update(RunTime runTime, Camera camera)
        {
            float dt = runTime.FrameTime;

            int count = ParticleEntities.Count;
            int start = 0;
            for (int i = 0; i < ProcessorGroups && start < count; i++)
            {
                ParticleProcessor processor = m_particleProcessors[i];
                processor.StartIndex = start;
                start += ProcessorGroups;
                processor.EndIndex = (start - 1);
                processor.FrameTime = dt;
                // Each processor receives an event from m_events and sets it when its range is
                // finished. m_events.Wait() below keeps Update from returning until the queued
                // work has run.
                m_events.NextEventWait(out processor.UpdateEvent);
                ThreadPool.QueueUserWorkItem(new WaitCallback(processor.Update));
            }
            m_events.Wait();
        }

        private class ParticleProcessor
        {
            /// <summary>
            /// Fixed simulation step. Frame time builds up in TimeSinceLastUpdate and is spent in
            /// chunks of this size.
            /// </summary>
            private const float UpdateDelta = 1f / 60f;

            /// <summary>
            /// Inclusive range of system indices in Entities handled by this processor.
            /// </summary>
            public int StartIndex;
            public int EndIndex;

            public float FrameTime;

            public List<ParticleEntity> Entities;

            public ParticleGroup Group;
            public ManualResetEvent UpdateEvent;

            /// <summary>
            /// Per-processor scratch list that UpdateSystem fills with nearby wind entities.
            /// </summary>
            public List<WindSystem.WindEntity> WindRegion;

            /// <summary>
            /// Thread-pool callback. Each active system in this processor's range takes zero or
            /// more fixed steps, and the time that does not make a full step is saved in
            /// TimeSinceLastUpdate for the next frame.
            /// </summary>
            public void Update(object obj)
            {
                bool[] alive = this.Group.Alive;
                float[] lifeLeft = this.Group.LifeLeft;
                float[] lifeTimes = this.Group.LifeTimes;
                Vector3[] velocities = this.Group.Velocities;
                Vector3[] positions = this.Group.Positions;
                Vector2[] sizes = this.Group.Sizes;
                float[] rotations = this.Group.Rotations;
                float[] opacities = this.Group.Opacities;


                for (int i = this.StartIndex; i <= this.EndIndex; i++)
                {
                    ParticleEntity entity = this.Entities[i];
                    if (!entity.Active)
                    {
                        continue;
                    }

                    float timeRemaining = entity.TimeSinceLastUpdate + this.FrameTime;
                    // Limits catch-up after a long frame. For example, a 0.3 s backlog becomes 0.1
                    // s, which is roughly six steps of 1/60 s instead of eighteen.
                    if (timeRemaining > 0.1f)
                    {
                        timeRemaining = (timeRemaining * 0.5f) - 0.05f;
                    }
                    // Computed once per frame from the frame time, not per step. Every step in
                    // this frame writes the same value back to LifeTime.
                    float lifeRemaining = entity.LifeTime - this.FrameTime;
                    while (entity.Active && timeRemaining > ParticleProcessor.UpdateDelta)
                    {
                        timeRemaining -= ParticleProcessor.UpdateDelta;

                        entity.LifeTime = lifeRemaining;
                        float lifeInterpolation = 1f;
                        bool emitParticles = true;
                        // After LifeTime runs out, emission stops. Within one LifeTimeMin after
                        // that, lifeInterpolation falls linearly from about 1 toward 0. Example:
                        // LifeTimeMin 2 and lifeRemaining -1 give 1.001 - 0.5 = 0.501. Past that
                        // it is 0. UpdateSystem uses this factor to scale the lifetimes of newly
                        // emitted particles.
                        if (lifeRemaining < -entity.ParticleType.LifeTimeMin)
                        {
                            emitParticles = false;
                            lifeInterpolation = 0;
                        }
                        else if (lifeRemaining < 0)
                        {
                            emitParticles = false;
                            lifeInterpolation = 1.001f + (lifeRemaining / entity.ParticleType.LifeTimeMin);
                        }

                        if (entity.DieWithParent)
                        {
                            // An attached system whose parent was removed stops emitting, but its
                            // existing particles keep simulating until they die.
                            if (entity.ParentSpatial == null)
                            {
                                emitParticles = false;
                            }
                        }

                        bool active = ParticleProcessor.UpdateSystem(ParticleProcessor.UpdateDelta, entity, this.WindRegion, emitParticles, lifeInterpolation, 
                            alive, lifeLeft, lifeTimes,
                            velocities, positions, sizes, rotations, opacities);
                        // A system counts as active while it is still emitting. Once emission
                        // stops, it stays active only while UpdateParticles reports a live
                        // particle, and the while condition then ends the steps for this frame.
                        entity.Active = emitParticles ? true : active;
                    }
                    entity.TimeSinceLastUpdate = timeRemaining;
                }

                this.UpdateEvent.Set();
            }

            /// <summary>
            /// Advances one system by frameTime: emits particles based on elapsed time and on
            /// movement of the emission point, applies forces to its slice, and stores the
            /// resulting bounding sphere in entity.Bound. Returns whether any particle in the slice
            /// is still alive.
            /// </summary>
            public static bool UpdateSystem(float frameTime, ParticleEntity entity, List<WindSystem.WindEntity> windregion, bool emitParticles, float lifeInterpolation,
                bool[] alive, float[] lifes, float[] lifeTimes,
                Vector3[] velocities, Vector3[] positions, Vector2[] sizes, float[] rotations, float[] opacities)
            {
                int start = entity.StartIndex;
                int end = entity.EndIndex;

                ParticleType particleType = entity.ParticleType;

                float emitScale = entity.Scale;
                float baseScale = emitScale;
                float emitVolume = 1;
                // ScaleEmission moves the system's scale from particle size and speed into
                // emission rate, using scale squared. The emission radius below uses baseScale in
                // both modes.
                if (particleType.ScaleEmission)
                {
                    emitVolume = emitScale * emitScale;
                    emitScale = 1;
                }

                if (emitParticles)
                {
                    float timeSince = entity.TimeSinceEmission + frameTime;
                    // Time-based emission. Example: ReleaseRateMin 10, ReleaseParticleMin 1 and
                    // emitVolume 4 give an interval of 1/40 s, so a 1/60 s step plus 0.02 s
                    // carried over emits one particle and carries 0.01167 s forward.
                    float emitInterval = (1f / (particleType.ReleaseRateMin * particleType.ReleaseParticleMin * emitVolume));
                    int emissionCount = 0;
                    while (timeSince > emitInterval)
                    {
                        timeSince -= emitInterval;
                        emissionCount++;
                    }
                    entity.TimeSinceEmission = (timeSince);

                    Vector3 offset;
                    Quaternion orientation;
                    ParticleProcessor.CalculateEmissionSpatials(entity, out offset, out orientation);
                    
                    // Movement-based emission: one particle for each MovementEmission unit the
                    // emission point has moved since LastPosition. LastPosition is only updated
                    // once the threshold is passed, so slow movement adds up across steps.
                    Vector3 totalTravel = entity.LastPosition - offset;
                    float totalTravelDist = totalTravel.Length();
                    int movementCount = 0;
                    if (totalTravelDist > particleType.MovementEmission)
                    {
                        while (totalTravelDist > particleType.MovementEmission)
                        {
                            totalTravelDist -= particleType.MovementEmission;
                            movementCount++;
                        }

                        // The remainder is kept by placing LastPosition that far back along the
                        // travel direction. Example: step 0.5 and 1.3 travelled give 2 particles,
                        // with LastPosition 0.3 from the current point.
                        if (totalTravelDist > 0)
                        {
                            Vector3 rem = totalTravel;
                            rem.Normalize();
                            rem *= totalTravelDist;
                            entity.LastPosition = (offset + rem);
                        }
                        else
                        {
                            entity.LastPosition = offset;
                        }
                    }
                    else
                    {
                        totalTravel = new Vector3();
                    }
                    // The larger of the time-based and movement-based counts is used, not their
                    // sum.
                    if (movementCount > emissionCount)
                    {
                        emissionCount = movementCount;
                    }

                    if (emissionCount > 0)
                    {
                        // totalTravel points from the current point back toward the previous one.
                        // EmitParticles spreads the new particles along it, which fills the gap
                        // left by fast movement.
                        ParticleProcessor.EmitParticles(emissionCount,
                            ref entity.LastEmissionIndex, start, end,
                            particleType.LifeTimeMin * lifeInterpolation, particleType.LifeTimeMax * lifeInterpolation,
                            offset,
                            particleType.EmissionRadius * baseScale,
                            totalTravel,
                            orientation,
                            entity.Wind,
                            particleType.SpeedMin * emitScale, particleType.SpeedMax * emitScale,
                            particleType.AngleRandom,
                            particleType.RotationMin, particleType.RotationMax,
                            particleType.SizeMin * emitScale, particleType.SizeMax * emitScale,
                            particleType.UniformScale,
                            alive, lifes, lifeTimes,
                            velocities, positions, sizes, rotations, opacities);
                    }
                }
                // Per-step deltas shared by every particle in the slice. Acceleration gets a
                // random turbulence term per axis, and all of it is scaled by frameTime and the
                // emit scale.
                float growthDelta = particleType.GrowthRate * frameTime * emitScale;
                Vector3 accelDelta = particleType.Acceleration * emitScale;
                float windFactor = particleType.WindFactor * frameTime;

                float turbulence = entity.ParticleType.Turbulence;
                accelDelta.X = (accelDelta.X + MathUtil.Rand(-turbulence, turbulence)) * frameTime * emitScale;
                accelDelta.Y = (accelDelta.Y + MathUtil.Rand(-turbulence, turbulence)) * frameTime * emitScale;
                accelDelta.Z = (accelDelta.Z + MathUtil.Rand(-turbulence, turbulence)) * frameTime * emitScale;

                // Drag becomes a velocity multiplier per step. Example: Drag 3 at 1/60 s gives
                // 0.95.
                float dragDelta = (1 - (entity.ParticleType.Drag * frameTime));
                float rotationDelta = entity.RotationSpeed * frameTime;

                WindSystem wind = entity.Wind;
                if (wind != null)
                {
                    // Wind is sampled in only about one step in ten. In the other steps the
                    // particles get no wind blend. When it is sampled, the region list is rebuilt
                    // around the system's last bound centre.
                    if (MathUtil.Rand(0f, 1f) < 0.9f)
                    {
                        wind = null;
                    }
                    else
                    {
                        windregion.Clear();
                        wind.GetRegionalWind(entity.Bound.Offset, (particleType.EmissionRadius * baseScale).Length() + 10, windregion);
                    }
                }
                Vector3 minPos;
                Vector3 maxPos;
                bool active;
                ParticleProcessor.UpdateParticles(frameTime, start, end, ref accelDelta, wind, windregion, windFactor,
                    growthDelta, dragDelta, rotationDelta, particleType.FadeIntensity,
                    alive, lifes, lifeTimes,
                    velocities, positions, sizes, opacities, rotations,
                    out minPos, out maxPos,
                    out active);

                // The sphere is centred on the midpoint of the particle box and its radius is half
                // the box diagonal. Height copies the radius.
                Vector3 boundCenter = (minPos + maxPos) * 0.5f;
                float boundRadius;
                Vector3.Distance(ref minPos, ref maxPos, out boundRadius);
                boundRadius *= 0.5f;

                entity.Bound.Offset = boundCenter;
                entity.Bound.Radius = boundRadius;
                entity.Bound.Height = boundRadius;
                return active;
            }

            /// <summary>
            /// Gives the world emission point and orientation. With a parent, the scaled Offset is
            /// rotated by the parent's rotation and added to its position, and the parent's
            /// rotation is prepended to the system's. Without a parent, Offset is used unscaled as
            /// a world position. Both cases are premultiplied by Spatial.InverseBaseRotation.
            /// </summary>
            public static void CalculateEmissionSpatials(ParticleEntity entity,
                                                         out Vector3 position, out Quaternion rotation)
            {
                Vector3 offset = (entity.Offset * entity.Scale);
                Quaternion dir = entity.Rotation;
                if (entity.ParentSpatial != null)
                {
                    Quaternion tempRotation = entity.ParentSpatial.Rotation;

                    Vector3.Transform(ref offset, ref tempRotation, out offset);
                    offset = entity.ParentSpatial.Position + offset;

                    Quaternion.Multiply(ref tempRotation, ref dir, out dir);
                    dir.Normalize();
                }
                else
                {
                    offset = entity.Offset;
                }

                position = (offset);
                rotation = (Spatial.InverseBaseRotation * dir);
            }

            /// <summary>
            /// Updates live particles in [startIdx, endIndex). The end index is exclusive here,
            /// unlike the processor's inclusive system range. It also builds an axis-aligned box
            /// around them. If no particle survives, minPos and maxPos stay at zero and
            /// activeSystem is false.
            /// </summary>
            public static void UpdateParticles(float frameTime,
                int startIdx, int endIndex,
                ref Vector3 accelDelta,
                WindSystem wind,
                List<WindSystem.WindEntity> windregion,
                float windFactor,
                float growthDelta,
                float dragDelta,
                float rotationDelta,
                float fadeIntensity,
                bool[] alive, float[] lifes, float[] lifeTimes,
                Vector3[] velocities, Vector3[] positions, Vector2[] sizes, float[] opacities, float[] rotations,
                out Vector3 minPos, out Vector3 maxPos, out bool activeSystem)
            {
                activeSystem = false;
                minPos = new Vector3();
                maxPos = new Vector3();

                for (int i = startIdx; i < endIndex; i++)
                {
                    bool isAlive = alive[i];
                    if (!isAlive)
                    {
                        continue;
                    }

                    float life = lifes[i];
                    life -= frameTime;

                    // A particle whose life reaches zero or below is marked dead and skipped. Its
                    // other data is left in place until EmitParticles reuses the slot.
                    isAlive = life > 0;
                    alive[i] = isAlive;

                    if (!isAlive)
                    {
                        continue;
                    }

                    lifes[i] = life;


                    Vector3 velocity = velocities[i];


                    // Order matters: drag shrinks the old velocity before the acceleration is
                    // added, so one step's acceleration is not damped in the same step.
                    velocity.X *= dragDelta;
                    velocity.Y *= dragDelta;
                    velocity.Z *= dragDelta;

                    velocity.X += accelDelta.X;
                    velocity.Y += accelDelta.Y;
                    velocity.Z += accelDelta.Z;

                    Vector3 pos = positions[i];

                    if (wind != null)
                    {
                        Vector3 windVel = wind.GetWindVelocity(pos, windregion);

                        // Blends toward the local wind velocity by windFactor, which is WindFactor
                        // × frameTime. A factor of 0.1 keeps 90% of the particle's own velocity.
                        velocity.X = (1 - windFactor) * velocity.X + windVel.X * windFactor;
                        velocity.Y = (1 - windFactor) * velocity.Y + windVel.Y * windFactor;
                        velocity.Z = (1 - windFactor) * velocity.Z + windVel.Z * windFactor;
                    }

                    velocities[i] = velocity;

                    Vector3 deltaPos;
                    deltaPos.X = velocity.X * frameTime;
                    deltaPos.Y = velocity.Y * frameTime;
                    deltaPos.Z = velocity.Z * frameTime;
                    pos.X += deltaPos.X;
                    pos.Y += deltaPos.Y;
                    pos.Z += deltaPos.Z;

                    positions[i] = pos;

                    Vector2 size = sizes[i];

                    size.X += growthDelta;
                    size.Y += growthDelta;
                    // Negative GrowthRate can shrink particles, but sizes stop at zero.
                    if (size.X < 0)
                    {
                        size.X = 0;
                    }
                    if (size.Y < 0)
                    {
                        size.Y = 0;
                    }

                    sizes[i] = new Vector2(size.X, size.Y);

                    rotations[i] += rotationDelta;


                    // lifeTimes holds 1/lifetime, so this is the fraction of life left.
                    // FadeIntensity then raises the floor. Example: half life left and
                    // FadeIntensity 0.25 give 0.5 × 0.75 + 0.25 = 0.625.
                    float opacity = life * lifeTimes[i];
                    opacity = (opacity * (1 - fadeIntensity) + fadeIntensity);
                    opacities[i] = opacity;

                    if (activeSystem)
                    {
                        // The minimum corner subtracts size.X and the maximum corner adds size.Y
                        // on all three axes.
                        minPos.X = (((pos.X - size.X) < minPos.X) ? (pos.X - size.X) : minPos.X);
                        minPos.Y = (((pos.Y - size.X) < minPos.Y) ? (pos.Y - size.X) : minPos.Y);
                        minPos.Z = (((pos.Z - size.X) < minPos.Z) ? (pos.Z - size.X) : minPos.Z);

                        maxPos.X = (((pos.X + size.Y) > maxPos.X) ? (pos.X + size.Y) : maxPos.X);
                        maxPos.Y = (((pos.Y + size.Y) > maxPos.Y) ? (pos.Y + size.Y) : maxPos.Y);
                        maxPos.Z = (((pos.Z + size.Y) > maxPos.Z) ? (pos.Z + size.Y) : maxPos.Z);
                    }
                    else
                    {
                        // The first surviving particle sets up the box, so it is not built from
                        // the zero vectors.
                        activeSystem = true;
                        minPos = new Vector3(pos.X - size.X, pos.Y - size.X, pos.Z - size.X);
                        maxPos = new Vector3(pos.X + size.Y, pos.Y + size.Y, pos.Z + size.Y);
                    }
                }
            }

            /// <summary>
            /// Writes count new particles into the slice [startIdx, endIdx) as a ring buffer. It
            /// starts at lastIndex, runs to the end, wraps to startIdx, and overwrites slots
            /// whether or not they are alive. At most one full slice is written per call. Example:
            /// slice 200..300, lastIndex 295 and count 8 fill 295..299 and then 200..202, leaving
            /// lastIndex at 203.
            /// </summary>
            public static void EmitParticles(int count, ref int lastIndex, int startIdx, int endIdx,
                                              float lifeTimeMin, float lifeTimeMax,
                                              Vector3 position, Vector3 emissionRadius, Vector3 travelVector,
                                              Quaternion direction,
                                              WindSystem wind,
                                              float speedMin, float speedMax,
                                              float emissionAngle,
                                              float minRotation, float maxRotation,
                                              Vector2 sizeMin, Vector2 sizeMax,
                                              bool uniform,
                                              bool[] alive, float[] lifes, float[] lifeTimes,
                                              Vector3[] velocities, Vector3[] positions, Vector2[] sizes,
                                              float[] rotations, float[] opacities)
            {
                // Each particle's spawn point moves one equal share along travelVector, spacing
                // the batch evenly between the current and previous emission points.
                travelVector /= (float)count;

                int last = lastIndex;

                for (int i = lastIndex; i < endIdx && count > 0; count--, i++)
                {
                    last = i;
                    alive[i] = true;
                    float life = MathUtil.Rand(lifeTimeMin, lifeTimeMax);
                    // The reciprocal is stored so UpdateParticles can get the remaining-life
                    // fraction with a multiply.
                    lifeTimes[i] = (1f / life);
                    lifes[i] = life;

                    // A random direction is scaled by a random length in [0,1) and by the per-axis
                    // radius, giving a point inside an ellipsoid. It is then rotated into the
                    // emitter's orientation.
                    Vector3 off = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f));
                    off.Normalize();

                    float lenscale = MathUtil.Rand(0f, 1f);

                    off.X = lenscale * off.X * emissionRadius.X;
                    off.Y = lenscale * off.Y * emissionRadius.Y;
                    off.Z = lenscale * off.Z * emissionRadius.Z;

                    Vector3.Transform(ref off, ref direction, out off);

                    off.X += position.X;
                    off.Y += position.Y;
                    off.Z += position.Z;

                    positions[i] = off;
                    position += travelVector;

                    Quaternion offsetDir;
                    // Random yaw and roll within ±emissionAngle tilt the emitter's local up axis
                    // (UnitY), which becomes the direction of launch.
                    Quaternion.CreateFromYawPitchRoll(MathUtil.Rand(-emissionAngle, emissionAngle),
                        0f,
                        MathUtil.Rand(-emissionAngle, emissionAngle), out offsetDir);

                    offsetDir = Quaternion.Multiply(direction, offsetDir);

                    Vector3 vel = Vector3.UnitY;

                    Vector3.Transform(ref vel, ref offsetDir, out vel);

                    float speed = MathUtil.Rand(speedMin, speedMax);
                    vel.X = vel.X * speed;
                    vel.Y = vel.Y * speed;
                    vel.Z = vel.Z * speed;

                    if (wind != null)
                    {
                        // Wind at the spawn point is added to the launch velocity, so new
                        // particles drift straight away.
                        Vector3 windVel = wind.GetWindVelocity(off);
                        vel.X = vel.X + windVel.X;
                        vel.Y = vel.Y + windVel.Y;
                        vel.Z = vel.Z + windVel.Z;
                    }

                    velocities[i] = vel;
                    Vector2 size;
                    size.X = MathUtil.Rand(sizeMin.X, sizeMax.X);
                    size.Y = MathUtil.Rand(sizeMin.Y, sizeMax.Y);

                    // Uniform particles copy the random width into the height, keeping them
                    // square.
                    if (uniform)
                    {
                        size.Y = size.X;
                    }

                    sizes[i] = size;

                    rotations[i] = MathUtil.Rand(minRotation, maxRotation);
                    opacities[i] = (1);
                }
                // Second half of the ring: from startIdx up to the old lastIndex, using only the
                // count left over from the first loop. The per-particle setup is the same as
                // above.
                for (int i = startIdx; i < lastIndex && count > 0; count--, i++)
                {
                    last = i;
                    alive[i] = true;
                    float life = MathUtil.Rand(lifeTimeMin, lifeTimeMax);
                    lifeTimes[i] = (1f / life);
                    lifes[i] = life;

                    Vector3 off = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f));
                    off.Normalize();

                    float lenscale = MathUtil.Rand(0f, 1f);

                    off.X = lenscale * off.X * emissionRadius.X;
                    off.Y = lenscale * off.Y * emissionRadius.Y;
                    off.Z = lenscale * off.Z * emissionRadius.Z;

                    Vector3.Transform(ref off, ref direction, out off);

                    off.X += position.X;
                    off.Y += position.Y;
                    off.Z += position.Z;
                    
                    positions[i] = off;
                    position += travelVector;

                    Quaternion offsetDir;
                    Quaternion.CreateFromYawPitchRoll(MathUtil.Rand(-emissionAngle, emissionAngle),
                        0f,
                        MathUtil.Rand(-emissionAngle, emissionAngle), out offsetDir);

                    offsetDir = Quaternion.Multiply(direction, offsetDir);
                    offsetDir.Normalize();

                    Vector3 vel = Vector3.UnitY;
                    
                    Vector3.Transform(ref vel, ref offsetDir, out vel);

                    float speed = MathUtil.Rand(speedMin, speedMax);
                    vel.X = vel.X * speed;
                    vel.Y = vel.Y * speed;
                    vel.Z = vel.Z * speed;

                    if (wind != null)
                    {
                        Vector3 windVel = wind.GetWindVelocity(off);
                        vel.X = vel.X + windVel.X;
                        vel.Y = vel.Y + windVel.Y;
                        vel.Z = vel.Z + windVel.Z;
                    }

                    velocities[i] = vel;
                    Vector2 size;
                    size.X = MathUtil.Rand(sizeMin.X, sizeMax.X);
                    size.Y = MathUtil.Rand(sizeMin.Y, sizeMax.Y);

                    if (uniform)
                    {
                        size.Y = size.X;
                    }

                    sizes[i] = size;

                    rotations[i] = MathUtil.Rand(minRotation, maxRotation);
                    opacities[i] = (1);
                }

                // The next emission starts just after the last slot written, wrapping to startIdx
                // at the end of the slice.
                last++;
                if (last >= endIdx)
                {
                    last = startIdx;
                }

                lastIndex = last;
            }
        } // ParticleProcessor
    }
}
