/*
 * Steers a bird prop that flies ahead of a followed position (the guidee) toward a suggested
 * point, once per frame. Update builds a goal point at a preferred distance along the
 * guidee-to-suggested direction and eases the stored Velocity toward it, keeping a minimum speed.
 * It picks the soar, flap or sit prop from how much the velocity changes, and bends the path along
 * the terrain when the bird is low. The entity moves by the previous call's Velocity, and the new
 * one is stored for the next call.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Holds only the bird's position, the only state ExportData and ImportData carry; velocity,
    /// flap timer and preferred distance are not included.
    /// </summary>
    public struct BirdData
    {
        public Vector3 Position; 
        public BirdData(Vector3 position)
        {
            Position = position;
        }
    }

    public class BirdGuide
    {
        public PropEntity Entity;
        /// <summary>
        /// Grows with the size of each frame's velocity change rather than with plain time, so the
        /// bird flaps only while turning or changing speed.
        /// </summary>
        float m_timeSinceFlap;
        /// <summary>
        /// Distance from the guidee to the goal point; starts at 5 and is eased each Update toward
        /// a value set by how squarely the camera faces the suggested point.
        /// </summary>
        float m_preferredDist;
        public Vector3 Velocity;

        private readonly Handle<Prop> m_soar = new Handle<Prop>("prp_bird_soar");
        private readonly Handle<Prop> m_flap = new Handle<Prop>("prp_bird_flap");
        private readonly Handle<Prop> m_sit  = new Handle<Prop>("prp_bird_sit");

        public BirdGuide(GameManager game)
        {
            Entity = new PropEntity(m_soar, game);
            m_timeSinceFlap = 0;
            Velocity = new Vector3(0, 0, 0);
            m_preferredDist = 5.0f;
        }

        public void ExportData(ref BirdData data)
        {
            data.Position = Entity.Spatial.Position;
        }
        public void ImportData(ref BirdData data)
        {
            Entity.Spatial.Position = data.Position;
        }

        public void Update(World world, RunTime runTime, Vector3 guideePos, float guideeSpeed, Vector3 cameraDir, Vector3 suggestedPos, bool fly)
        {
            //Cosine distance.
            Vector3 guideeToSuggested = suggestedPos - guideePos;
            if (guideeToSuggested.LengthSquared() > 0.0f)
            {
                guideeToSuggested.Normalize();
            }
            // Maps the cosine from [-1, 1] to [0, 1]: 1 when the camera looks straight toward the
            // suggested point, 0.5 when perpendicular, 0 when looking away.
            float viewDot = (Vector3.Dot(guideeToSuggested, cameraDir)+1.0f)*0.5f;

            Vector3 birdPos = Entity.Spatial.Position;

            Vector3 desiredOffsetDir = suggestedPos - guideePos;
            // If the suggested point equals the guidee position there is no direction, so the
            // suggested point itself becomes the goal.
            Vector3 desiredPos = suggestedPos;
            if (desiredOffsetDir.LengthSquared() > 0.0f)
            {
                desiredOffsetDir.Normalize();
                desiredPos = guideePos + desiredOffsetDir * m_preferredDist;
            }

            Vector3 pointToGo = desiredPos - birdPos;

            // Turns the offset into a pull that grows with distance; 2 units away gives 10.
            pointToGo *= 5.0f;

            Vector3 oldVelocity = Velocity;
            Vector3 velocityTarget = Vector3.Lerp(Velocity, pointToGo, runTime.FrameTime);

            float minSpeed = 6.0f;
            // This holds whenever guideeSpeed is above zero; the floor is then recomputed from 6,
            // the guidee's speed and 1 - viewDot.
            if (guideeSpeed + 6.0f > minSpeed)
            {
                minSpeed = MathUtil.Lerp(1 - viewDot, minSpeed, guideeSpeed);
            }

            // A too-slow target is stretched to minSpeed, with its vertical part halved first so
            // most of the added speed is horizontal.
            if (velocityTarget.LengthSquared() < minSpeed * minSpeed)
            {
                velocityTarget.Z *= 0.5f;
                velocityTarget.Normalize();
                velocityTarget *= minSpeed;
            }

            // oldVelocity is reused as this frame's change in velocity; its length drives the flap
            // timer and its direction feeds the up vector.
            oldVelocity = velocityTarget - oldVelocity;
            Vector3 wanted = velocityTarget;
            wanted.Normalize();
            float deltaChange = oldVelocity.Length();
            if (deltaChange > 0)
            {
                oldVelocity.Normalize();
            }
            else
            {
                oldVelocity = wanted;
            }

            m_timeSinceFlap += runTime.FrameTime * deltaChange;
            // Above 0.55 the timer resets with an upward kick of 1; between 0.5 and 0.55 the flap
            // prop shows. A change of 8 per frame at 1/60 adds about 0.133, so the fourth frame
            // (0.533) flaps and the fifth (0.667) kicks.
            if (m_timeSinceFlap > 0.55f)
            {
                m_timeSinceFlap = 0;
                Entity.Prop = m_soar;
                velocityTarget.Z += 1.0f;
                wanted = velocityTarget;
                wanted.Normalize();
            }
            else if (m_timeSinceFlap > 0.5f)
            {
                Entity.Prop = m_flap;
            }
            else
            {
                Entity.Prop = m_soar;
            }

            // Leans the up vector halfway toward the velocity change so the bird banks into turns;
            // if they cancel, world up is used.
            Vector3 wantedUp = Vector3.Lerp(oldVelocity, Vector3.UnitZ, 0.5f);
            if (wantedUp.LengthSquared() > 0.0f)
            {
                wantedUp.Normalize();
            }
            else
            {
                wantedUp = Vector3.UnitZ; 
            }

            // Uses the Velocity stored by the previous call; this frame's value is stored only
            // near the end.
            Vector3 posAt = Entity.Spatial.Position + Velocity * runTime.FrameTime; 

            float height = world.Terrain.GetSmoothHeight(posAt);

            // Ground lower than 11 is treated as 11.
            if (height < 11.0f)
            {
                height = 11.0f;
            }

            float altitude = posAt.Z - height;

            if (altitude < 2.0f)
            {
                if (altitude < 0.0f)
                {
                    altitude = 0.0f;
                }
                
                Vector3 preferredNormal = world.Terrain.GetSmoothNormal(posAt);
                // inverseAlt is 1 at ground level and 0 at altitude 2; altitude 1 gives 0.5. It
                // weights how far heading and up bend toward the terrain normal.
                float inverseAlt = 1.0f - altitude * 0.5f;
                
                wanted       = Vector3.Lerp(wanted, preferredNormal, runTime.FrameTime * inverseAlt * 5.0f);                
                
                if (wanted.LengthSquared() > 0.0f)
                {
                    // The vertical part is cut to a tenth so the bird skims the slope, and the old
                    // speed is kept by rescaling.
                    wanted.Z *= 0.1f;
                    wanted.Normalize();
                    velocityTarget = wanted * velocityTarget.Length();
                }
                else
                {
                    velocityTarget = preferredNormal * velocityTarget.Length();
                }
                    
                wanted       = velocityTarget;
                wanted.Normalize();
                                               
                wantedUp = Vector3.Lerp(wantedUp, preferredNormal, inverseAlt);
                wantedUp.Normalize();

                bool forceSit = false;
                if (altitude < 0.5f)
                {

                    posAt.Z = height;

                    // Sits only when the heading is near vertical (|Z| above about 0.95); the two
                    // cross products remove the heading's part along the normal so the bird faces
                    // along the ground.
                    if (wanted.Z * wanted.Z > 0.9f)
                    {
                        forceSit = true;
                        wantedUp = preferredNormal;
                        wanted = Vector3.Cross(wantedUp, wanted);
                        wanted = Vector3.Cross(wanted, wantedUp);

                        Entity.Prop = m_sit;
                    }
                }

                if (!forceSit)
                {
                    // Otherwise the height is moved toward one unit above posAt.Z, with a weight
                    // that grows with FrameTime and with closeness to the ground.
                    posAt.Z = MathUtil.Lerp(runTime.FrameTime * (inverseAlt + 1) * 2.0f, posAt.Z, posAt.Z + 1.0f);
                }
            }


            float dot = Vector3.Dot(wanted, guideeToSuggested);
            if (dot < 0.0f)
            {
                dot = 0.0f;
            }
            // Emitter strength is the product of the heading's and the velocity change's alignment
            // with the guidee-to-suggested direction, each clamped at zero, then squared and
            // halved into the fourth component.
            dot = Vector3.Dot(oldVelocity, guideeToSuggested) * dot;
            if (dot < 0.0f)
            {
                dot = 0.0f;
            }
            dot *= dot;

            world.Particles.UpdateEmitter(runTime.FrameTime, Entity, new Vector4(0.5f, 0.2f, 0.1f, dot * 0.5f));

            Velocity = velocityTarget;

            // anticipation depends on viewDot squared; m_preferredDist eases toward it with weight
            // FrameTime * 5.
            float anticipation = MathUtil.Lerp(viewDot * viewDot, 0.1f, 5.0f);
            m_preferredDist = MathUtil.Lerp(runTime.FrameTime * 5.0f, m_preferredDist, anticipation);

            Quaternion rotTo = MathUtil.CreateRotation(ref wanted, wantedUp);

            Entity.Spatial.Rotation = Quaternion.Lerp(Entity.Spatial.Rotation, rotTo, runTime.FrameTime * 5.0f);

            Entity.Spatial.Position = posAt;
        }
    }
}
