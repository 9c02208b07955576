/*
 * Turns props in the Wind category into wind volumes and answers what wind velocity acts at a
 * point. SetWindEntities rebuilds the master WindEntities list from a prop world. Update runs with
 * the viewer's position and facing, copies nearby entries into WindEntitiesPriority and drives
 * their particle emitters. GetWindVelocity(position) and GetRegionalWind read only that priority
 * list, so they see the selection from the latest Update. UpdateRotations spins the props
 * themselves but leaves each entry's cached position and direction unchanged.
 */
namespace ProjectB {
    using Microsoft.Xna.Framework;
    using System;
    using System.Collections.Generic;

    public class WindSystem {
        /// <summary>
        /// Snapshot of one wind prop taken when SetWindEntities runs. Being a struct, each list
        /// holds its own copy, so an entry in WindEntitiesPriority is not changed by later edits to
        /// WindEntities.
        /// </summary>
        public struct WindEntity {
            public PropEntity PropEnt;

            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>
            /// World axis of the wind: the prop's local +Y turned by its rotation.
            /// </summary>
            public Vector3 Direction;
            public float Radius;
            /// <summary>
            /// Cached square of Radius, so the volume tests can compare squared lengths without a
            /// square root.
            /// </summary>
            public float RadiusSq;
            public float Intensity;
            public Type WindType;

            public enum Type {
                Shooter,
                Gust,
                Vacuum,
                Cyclone,
                Shield
            }
        }

        /// <summary>
        /// Base reach of the view-dependent selection in Update; the loop compares against the
        /// squared form.
        /// </summary>
        private const float WindDistSpawn = 100.0f;
        private const float WindDistSpawnSq = WindDistSpawn * WindDistSpawn;

        private readonly Handle<string> WindCategory = new Handle<string>("Wind");
        /// <summary>
        /// Entry order must match the Type enum, because SetWindEntities casts the matching index
        /// straight to Type.
        /// </summary>
        private readonly Handle<string>[] WindTypeNames = new Handle<string>[] {
            new Handle<string>("Shooter"),
            new Handle<string>("Gust"),
            new Handle<string>("Vacuum"),
            new Handle<string>("Cyclone"),
            new Handle<string>("Shield")
        };

        public List<WindEntity> WindEntities;
        public List<WindEntity> WindEntitiesPriority;
        public List<WindEntity> WindEntitiesRegional;

        /// <summary>
        /// These capacities are only starting sizes; the lists grow past them.
        /// </summary>
        public WindSystem() {
            WindEntities = new List<WindEntity>(1000);
            WindEntitiesPriority = new List<WindEntity>(100);
            WindEntitiesRegional = new List<WindEntity>(100);
        }

        /// <summary>
        /// Only the master list is cleared; WindEntitiesPriority keeps its entries until the next
        /// Update clears it.
        /// </summary>
        public void Reset() {
            WindEntities.Clear();
        }

        public void UpdateRotations(float frameTime) {
            // Target turn of 150 degrees about Y; the lerp below takes a small fraction of it on
            // each call.
            Quaternion vortexRot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, (5.0f / 6.0f) * (float)Math.PI);
            for (int i = WindEntities.Count, j = 0; j < i; j++) {
                PropEntity propEnt = WindEntities[j].PropEnt;
                // Blend factor is frameTime*0.01*Intensity, so stronger winds spin faster. For
                // example, frameTime 16 and Intensity 1 give 0.16 of the way to the full turn.
                Quaternion rotation = Quaternion.Lerp(Quaternion.Identity, vortexRot, frameTime * 0.01f * WindEntities[j].Intensity);
                // Only the prop's rotation changes. The entry's Rotation and Direction stay as
                // captured, so wind forces keep their original axis.
                propEnt.Spatial.Rotation = Quaternion.Multiply(propEnt.Spatial.Rotation, rotation);
            }
        }

        public void SetWindEntities(GameManager game, PropWorld props) {
            int pCount = props.Count;
            List<PropEntity> pEnts = props.PropEntities;

            // Rebuilds from scratch, so calling this again after props change replaces every
            // earlier entry.
            WindEntities.Clear();

            for (int i = 0; i < pCount; i++) {
                PropEntity propEnt = pEnts[i];
                Prop prop = game.Props.Get(propEnt.Prop);

                // Category and name are compared by handle ID, not by string.
                if (prop.Category.ID == WindCategory.ID) {
                    WindEntity wEnt = new WindEntity();
                    wEnt.PropEnt = propEnt;
                    wEnt.Position = propEnt.Spatial.Position;
                    wEnt.Rotation = propEnt.Spatial.Rotation;
                    wEnt.Direction = Vector3.Transform(Vector3.UnitY, propEnt.Spatial.Rotation);
                    // Radius comes from the X scale alone, enlarged by a quarter: scale 4 gives
                    // radius 5.
                    wEnt.Radius = propEnt.Spatial.Scale.X * 1.25f;
                    wEnt.RadiusSq = wEnt.Radius * wEnt.Radius;
                    wEnt.Intensity = propEnt.Intensity;

                    // The loop does not stop at a match, so the last matching name wins. A name
                    // that matches none leaves the default Shooter (enum value 0).
                    for (int j = 0; j < WindTypeNames.Length; j++)
                        if (prop.Name.ID == WindTypeNames[j].ID)
                            wEnt.WindType = (WindEntity.Type)j;

                    WindEntities.Add(wEnt);
                }
            }
        }

        /// <summary>
        /// Samples every entity in the given list. The point must lie inside a cylinder around the
        /// entity's axis, with radius Radius, reaching Radius along the axis on either side of the
        /// centre. Strength falls linearly from the axis to the wall, and each type turns that
        /// strength into a direction.
        /// </summary>
        public Vector3 GetWindVelocity(Vector3 position, List<WindEntity> entities) {
            Vector3 velocityPos = Vector3.Zero;
            Vector3 velocityNeg = Vector3.Zero;

            for (int i = entities.Count, j = 0; j < i; j++) {
                WindEntity wEnt = entities[j];

                Vector3 deltaPos = new Vector3(wEnt.Position.X - position.X, wEnt.Position.Y - position.Y, wEnt.Position.Z - position.Z);
                Vector3 windDir = wEnt.Direction;

                float numerator = (deltaPos.X * windDir.X + deltaPos.Y * windDir.Y + deltaPos.Z * windDir.Z);
                // Vector projection of the offset onto the wind axis; dividing by the squared
                // length keeps it right even if Direction is not unit. The rejection is the part
                // perpendicular to the axis.
                Vector3 project = (windDir * numerator) / (windDir.X * windDir.X + windDir.Y * windDir.Y + windDir.Z * windDir.Z);
                float projectSq = project.X * project.X + project.Y * project.Y + project.Z * project.Z;
                Vector3 reject = deltaPos - project;
                float rejectSq = reject.X * reject.X + reject.Y * reject.Y + reject.Z * reject.Z;

                // Both squared distances must be under RadiusSq, so points exactly on the wall are
                // excluded.
                if (rejectSq < wEnt.RadiusSq && projectSq < wEnt.RadiusSq) {
                    float rejectLength = MathUtil.Sqrt(rejectSq);
                    // This is 1 on the axis and 0 at the wall. Radius 4 and a point 1 unit off the
                    // axis give 0.75, and Intensity 2 then makes force 1.5.
                    float localIntensity = 1.0f - (rejectLength / wEnt.Radius);
                    float force = localIntensity * wEnt.Intensity;
                    Vector3 velocity = Vector3.Zero;

                    switch (wEnt.WindType) {
                        case WindEntity.Type.Shooter: {
                                // Aims at a point Direction*RadiusSq past the entity centre, so
                                // the push bends toward the axis ahead of it.
                                Vector3 deltaAim = new Vector3(wEnt.Direction.X * wEnt.RadiusSq + wEnt.Position.X - position.X, wEnt.Direction.Y * wEnt.RadiusSq + wEnt.Position.Y - position.Y, wEnt.Direction.Z * wEnt.RadiusSq + wEnt.Position.Z - position.Z);
                                deltaAim.Normalize();
                                velocity = new Vector3(deltaAim.X * force, deltaAim.Y * force, deltaAim.Z * force);
                            }
                            break;
                        case WindEntity.Type.Gust: {
                                velocity = new Vector3(wEnt.Direction.X * force, wEnt.Direction.Y * force, wEnt.Direction.Z * force);
                            }
                            break;
                        case WindEntity.Type.Shield: {
                                velocity = new Vector3(position.X - wEnt.Position.X, position.Y - wEnt.Position.Y, position.Z - wEnt.Position.Z);
                                // Nudging a near-zero X keeps Normalize from getting a zero vector
                                // when the point sits on the centre; the push then runs along +X.
                                if (velocity.X * velocity.X <= 0.001f)
                                    velocity.X = 0.001f;
                                velocity.Normalize();
                                velocity.X = velocity.X * force;
                                velocity.Y = velocity.Y * force;
                                velocity.Z = velocity.Z * force;
                            }
                            break;
                        case WindEntity.Type.Cyclone: {
                                Vector3 deltaOutward = new Vector3(position.X - wEnt.Position.X, position.Y - wEnt.Position.Y, position.Z - wEnt.Position.Z);
                                if (deltaOutward.X * deltaOutward.X <= 0.001f)
                                    deltaOutward.X = 0.001f;
                                deltaOutward.Normalize();
                                // The cross product of the outward vector and the axis gives a
                                // tangent, which is the swirl around the axis.
                                Vector3.Cross(ref deltaOutward, ref wEnt.Direction, out velocity);
                                float inverse = 1.0f - localIntensity;
                                // Near the axis (localIntensity near 1) the inward pull dominates,
                                // and near the wall the swirl does. The axis direction is added at
                                // full weight either way, before normalizing and scaling by force.
                                velocity.X = inverse * velocity.X - localIntensity * deltaOutward.X + wEnt.Direction.X;
                                velocity.Y = inverse * velocity.Y - localIntensity * deltaOutward.Y + wEnt.Direction.Y;
                                velocity.Z = inverse * velocity.Z - localIntensity * deltaOutward.Z + wEnt.Direction.Z;
                                velocity.Normalize();
                                velocity.X = velocity.X * force;
                                velocity.Y = velocity.Y * force;
                                velocity.Z = velocity.Z * force;
                            }
                            break;
                        case WindEntity.Type.Vacuum: {
                                Vector3 deltaAttract = new Vector3(wEnt.Position.X - position.X, wEnt.Position.Y - position.Y, wEnt.Position.Z - position.Z);
                                // Same zero-length guard as Shield, with the direction pointing
                                // toward the centre.
                                if (deltaAttract.X * deltaAttract.X <= 0.001f)
                                    deltaAttract.X = 0.001f;
                                deltaAttract.Normalize();
                                velocity.X = deltaAttract.X * force;
                                velocity.Y = deltaAttract.Y * force;
                                velocity.Z = deltaAttract.Z * force;
                            }
                            break;
                    }

                    // Winds do not add up. Per axis, velocityPos keeps the strongest positive
                    // component and velocityNeg the strongest negative one as a magnitude. For
                    // example, X pushes of +3, +1 and -2 give 3 and 2, so the result's X is 1.
                    velocityPos.X = velocityPos.X > velocity.X ? velocityPos.X : velocity.X;
                    velocityPos.Y = velocityPos.Y > velocity.Y ? velocityPos.Y : velocity.Y;
                    velocityPos.Z = velocityPos.Z > velocity.Z ? velocityPos.Z : velocity.Z;

                    velocity.X = -velocity.X;
                    velocity.Y = -velocity.Y;
                    velocity.Z = -velocity.Z;

                    velocityNeg.X = velocityNeg.X > velocity.X ? velocityNeg.X : velocity.X;
                    velocityNeg.Y = velocityNeg.Y > velocity.Y ? velocityNeg.Y : velocity.Y;
                    velocityNeg.Z = velocityNeg.Z > velocity.Z ? velocityNeg.Z : velocity.Z;
                }
            }

            // With no entity in range both stay zero and the result is Vector3.Zero.
            return new Vector3(velocityPos.X - velocityNeg.X, velocityPos.Y - velocityNeg.Y, velocityPos.Z - velocityNeg.Z);
        }

        /// <summary>
        /// Reads the priority list, so it only sees entities the latest Update picked for the
        /// viewer.
        /// </summary>
        public Vector3 GetWindVelocity(Vector3 position) {
            return GetWindVelocity(position, WindEntitiesPriority);
        }

        /// <summary>
        /// Appends priority entries whose centre is strictly closer than dist. The region list is
        /// not cleared first, so the caller must empty it. This tests centre distance only, not
        /// each entity's Radius.
        /// </summary>
        public void GetRegionalWind(Vector3 position, float dist, List<WindEntity> region) {
            float distSq = dist * dist;

            for (int i = WindEntitiesPriority.Count, j = 0; j < i; j++) {
                WindEntity wEnt = WindEntitiesPriority[j];

                Vector3 delta = new Vector3(wEnt.Position.X - position.X, wEnt.Position.Y - position.Y, wEnt.Position.Z - position.Z);

                if (delta.LengthSquared() < distSq) {
                    region.Add(wEnt);
                }
            }
        }
        
        public void Update(ParticleController controller, Vector3 position, Vector3 direction, RunTime runTime) {
            float frameTime = runTime.FrameTime;

            int count = WindEntities.Count;

            WindEntitiesPriority.Clear();

            for (int i = 0; i < count; i++) {
                Vector3 delta = WindEntities[i].Position - position;
                float deltaLengthSq = delta.LengthSquared();
                delta.Normalize();

                // For a unit direction, this maps the facing cosine from -1..1 onto 0.5..1.
                // Selection then reaches 100 units straight ahead and about 70.7 (100*sqrt(0.5))
                // straight behind.
                float dot = (Vector3.Dot(delta, direction) + 1.0f) * 0.25f + 0.5f;
                
                if (deltaLengthSq < WindDistSpawnSq * dot) {
                    // Fade is 1-(d/100)^2: at 50 units it is 0.75, falling toward 0 at 100.
                    float fadeMultiple = MathUtil.Sqrt(deltaLengthSq) / WindDistSpawn;
                    fadeMultiple = 1.0f - fadeMultiple * fadeMultiple;
                    WindEntitiesPriority.Add(WindEntities[i]);
                    // The fade goes in as the fourth component of the value passed to the emitter,
                    // and this system is passed along with it.
                    controller.UpdateEmitter(frameTime, WindEntities[i].PropEnt, this, new Vector4(0.75f, 0.75f, 0.75f, fadeMultiple));
                }
            }
        }
    }
}
