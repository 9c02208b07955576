/*
 * Drives a player-steered kite each frame. It turns stick, trigger, button and mouse input into
 * rotations and tether-length changes, then moves the kite under wind, terrain and the mooring it
 * is tied to. Update is the entry point: it runs UpdateControls then UpdatePhysics in fixed steps
 * of about 1/60 s and carries leftover time to the next frame. UpdatePhysics calls
 * UpdateMooringPhysics while anchored. ReelingIn and ReelingOut are cleared at the start of
 * Update, set by UpdateControls and read by UpdateMooringPhysics in the same steps. Afterwards
 * Update picks a mood from speed and tether state and swaps the kite's prop and cloth material to
 * match.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Holds the kite's control state between frames: leftover step time, reel flags, the mooring
    /// gust phase and the invert setting. The Kite itself carries the rotations, velocity and
    /// anchor data.
    /// </summary>
    public class KiteController
    {
        /// <summary>
        /// Used three ways: it multiplies the waggle thrust bonus, weights wind along the face axis
        /// when it blows forward, and sets the hard speed cap at 1.5 times MaxVelocity.
        /// </summary>
        const float FormFrictionFace = 1.5f;
        /// <summary>
        /// Passed to MathUtil.Lerp in both the resistance and aerodynamic terms of the drag
        /// calculation.
        /// </summary>
        const float FormFrictionForward = 0.05f;
        /// <summary>
        /// Scales the squared airflow speed into the drag force, so airflow of 4 gives a multiplier
        /// of 16 * 0.1 = 1.6.
        /// </summary>
        const float FormFrictionSide = 0.1f;
        /// <summary>
        /// Search radius for GetInRangeMoorings; only anchors this close can be grabbed or hopped
        /// to.
        /// </summary>
        const float MaxStartAnchorDistance = 10.0f;
        /// <summary>
        /// Floor for the tether length, both when attaching (a grab at 0.3 units stores 1.0) and
        /// when reeling in.
        /// </summary>
        const float MinAnchorDistance = 1.0f;
        public const float MaxAnchorDistance = 15.0f;
        /// <summary>
        /// Fixed simulation step of about 1/60 s used by the accumulator loop in Update.
        /// </summary>
        const float UpdateDelta = 16.666668f / 1000.0f;

        /// <summary>
        /// Unconsumed frame time, always below one step after Update; it is added to the next
        /// frame's time.
        /// </summary>
        float TimeSinceUpdate = 0.0f;

        /// <summary>
        /// Set once per frame after the steps, so during the steps it still holds the previous
        /// frame's value. UpdateMooringPhysics and the vertical acceleration code read this
        /// property, not the per-step flapping argument.
        /// </summary>
        public bool Flapping { get; set; }

        /// <summary>
        /// Both reel flags are cleared at the start of each Update. Once UpdateControls sets one,
        /// it stays set for the remaining steps of that frame.
        /// </summary>
        public bool ReelingIn = false;
        public bool ReelingOut = false;

        /// <summary>
        /// Sawtooth phase from 0 to 1 for the mooring gust. It persists across frames and only
        /// advances while the kite is anchored and moving.
        /// </summary>
        float m_mooringWindSine = 0.0f;
        /// <summary>
        /// Copied from the game settings at the start of every Update; when true, the pitch input's
        /// sign is flipped.
        /// </summary>
        bool m_inverse;

        public KiteController()
        {
            Flapping = false;

            ReelingIn = false;
            ReelingOut = false;
            m_mooringWindSine = 0.0f;
        }

        /// <summary>
        /// Per-frame entry point. Work is split so input and physics always see a constant step
        /// length regardless of frame rate.
        /// </summary>
        public void Update(GameManager game, Kite kite, RunTime runTime)
        {
            m_inverse = game.GameSettings.InvertControl;

            // Reapplied every frame. The near-zero Z scale flattens the kite model into a sheet.
            kite.Entity.Spatial.Scale = new Vector3(0.5f, 0.5f, 0.0001f);

            // Runs before the steps so the in-range anchor data UpdateControls reads is current.
            // The current anchor is excluded from the search.
            GetInRangeMoorings(game, kite);

            if (kite.Anchored)
            {
                // Tints the anchor held before stepping. If the steps move the kite to another
                // anchor or release it, this tint stays on the old anchor.
                game.Scenarios.World.Moorings.Anchors[kite.AnchorIndex].PropEnt.Tint = new Vector4(0.5f, 0.5f, 0.5f, 1.0f);
            }

            ReelingIn = false;
            ReelingOut = false;

            Vector2 input = game.Controller.MouseAnalogL;

            // Flapping means the stick is pushed past a magnitude of 0.1 (squared length over
            // 0.01).
            bool flapping = (input.Y * input.Y + input.X * input.X) > 0.01f;

            float waggleFactor;

            // Accumulator example: 0.01 carried plus a 0.05 frame gives 0.06. The loop runs three
            // steps (0.0433, 0.0267, 0.01) and carries 0.01 forward.
            float dt = TimeSinceUpdate + runTime.FrameTime;

            while (dt > UpdateDelta)
            {
                dt -= UpdateDelta;
                // Each step gets a copy of the frame's RunTime with FrameTime replaced by the
                // fixed step, so the called methods can use FrameTime as dt.
                RunTime fixedTime = runTime;
                fixedTime.FrameTime = UpdateDelta;

                // Controls run before physics in every step, so a grab, release or reel change
                // takes effect in the same step's movement.
                UpdateControls(game, kite, flapping, fixedTime, out waggleFactor);
                UpdatePhysics(game.Scenarios.World, kite, fixedTime, waggleFactor, flapping);
            }

            if (kite.Anchored)
            {
                // Marks the anchor held after stepping with a lighter, half-transparent tint,
                // overwriting the earlier tint when the anchor did not change.
                game.Scenarios.World.Moorings.Anchors[kite.AnchorIndex].PropEnt.Tint = new Vector4(0.7f, 0.7f, 0.7f, 0.5f);
            }

            TimeSinceUpdate = dt;

            Flapping = flapping;

            // Mood defaults to Happy and is overridden below. Taut takes precedence over flapping,
            // and slow speed decides the idle moods.
            Kite.Moods newMood = Kite.Moods.Happy;

            if (kite.Taut)
            {
                if (flapping)
                    newMood = Kite.Moods.Straining;

                // Particle brightness tracks VelocityPercent with bounds 0.25 and 1.0 while taut,
                // and 0.5 and 1.0 while flapping free. No emitter update happens when drifting
                // without input.
                float briteness = MathUtil.Clamp(kite.VelocityPercent, 0.25f, 1.0f);

                game.Scenarios.World.Particles.UpdateEmitter(runTime.FrameTime, kite.Entity, new Vector4(briteness));
            }
            else
            {
                if (flapping)
                {
                    // Free and flapping but slower than about 1.41 (squared speed under 2) shows
                    // as Straining; faster stays Happy.
                    if(kite.Velocity.LengthSquared() < 2.0f)
                        newMood = Kite.Moods.Straining;

                    float briteness = MathUtil.Clamp(kite.VelocityPercent, 0.5f, 1.0f);

                    game.Scenarios.World.Particles.UpdateEmitter(runTime.FrameTime, kite.Entity, new Vector4(briteness));
                }
                else
                {
                    // Drifting: speed under 0.5 is Bored. Speed under 1, or falling faster than 5
                    // downward, is Surprised. Anything else stays Happy.
                    if(kite.Velocity.LengthSquared() < 0.25f)
                        newMood = Kite.Moods.Bored;
                    else if (kite.Velocity.LengthSquared() < 1.0f || kite.Velocity.Z < -5.0f)
                        newMood = Kite.Moods.Surprised;
                }
            }

            // Ensures the sail faces exist before any Swap below touches them.
            AddClothFaces(game);
            // Prop and material only change on a mood transition, so the cloth swap is not
            // repeated every frame.
            if (kite.Mood != newMood)
            {
                kite.Mood = newMood;

                Handle<Material> clothMat; 

                switch (newMood)
                {
                    case Kite.Moods.Happy:
                        clothMat = Kite.KiteMatHappy;
                        kite.Entity.Prop = Kite.KiteHappy;
                        break;

                    // Tired, Bored and the other moods map onto four visual sets; Adventurous, All
                    // and default reuse the happy visuals.
                    case Kite.Moods.Tired:
                        clothMat = Kite.KiteMatBored;
                        kite.Entity.Prop = Kite.KiteBored;
                        break;

                    case Kite.Moods.Straining:
                        clothMat = Kite.KiteMatStraining;
                        kite.Entity.Prop = Kite.KiteStraining;
                        break;

                    case Kite.Moods.Surprised:
                        clothMat = Kite.KiteMatSurprised;
                        kite.Entity.Prop = Kite.KiteSurprised;
                        break;

                    case Kite.Moods.Adventurous:
                        clothMat = Kite.KiteMatHappy;
                        kite.Entity.Prop = Kite.KiteHappy;
                        break;

                    case Kite.Moods.Bored:
                        clothMat = Kite.KiteMatBored;
                        kite.Entity.Prop = Kite.KiteBored;
                        break;

                    case Kite.Moods.All:
                        clothMat = Kite.KiteMatHappy;
                        kite.Entity.Prop = Kite.KiteHappy;
                        break;

                    default:
                        clothMat = Kite.KiteMatHappy;
                        kite.Entity.Prop = Kite.KiteHappy;
                        break;
                }

                // Swaps the material on the cloth faces bound to the world's kite spatial. Those
                // faces were registered by AddClothFaces.
                game.Scenarios.World.Cloth.Swap(game.Scenarios.World.Kite.Entity.Spatial, clothMat);
            }
        }
        #region Cloth

        /// <summary>
        /// Forces faces to be cloth
        /// </summary>
        public static void AddClothFaces(GameManager game)
        {

            // The Contains check makes this a one-time registration per spatial, so calling it
            // every frame is harmless. It adds two unit quads 0.01 apart in local Z, both starting
            // with the happy material.
            if (!game.Scenarios.World.Cloth.Contains(game.Scenarios.World.Kite.Entity.Spatial))
            {
                game.Scenarios.World.Cloth.Add(
                   game.Scenarios.World.Kite.Entity.Spatial,
                   ClothType.Sail,
                   Kite.KiteMatHappy,
                   new Vector3(-.5f, .5f, -.01f),
                   new Vector3(.5f, .5f, -.01f),
                   new Vector3(-.5f, -.5f, -.01f),
                   new Vector3(.5f, -.5f, -.01f));

                game.Scenarios.World.Cloth.Add(
                   game.Scenarios.World.Kite.Entity.Spatial,
                   ClothType.Sail,
                   Kite.KiteMatHappy,
                   new Vector3(-.5f, .5f, 0f),
                   new Vector3(.5f, .5f, 0f),
                   new Vector3(-.5f, -.5f, 0f),
                   new Vector3(.5f, -.5f, 0f));

            }
        }

        #endregion

        #region Controls

        /// <summary>
        /// Stores whether another anchor lies within MaxStartAnchorDistance, plus its index and
        /// distance. The current anchor is passed as the one to skip, so this only ever offers a
        /// different anchor. When nothing is found, only AnchorInRange is cleared; the old index
        /// and distance are left as they were.
        /// </summary>
        public void GetInRangeMoorings(GameManager game, Kite kite)
        {
            float minDist = 0;
            int index;

            int avoid = -1;

            if (kite.Anchored)
                avoid = kite.AnchorIndex;

            bool found = game.Scenarios.World.Moorings.GetClosestAnchor(MaxStartAnchorDistance, kite.Entity.Spatial.Position, avoid, out minDist, out index);

            if (found)
            {
                kite.AnchorInRange = true;
                kite.AnchorInRangeIndex = index;
                kite.AnchorInRangeDistance = minDist;
            }
            else
                kite.AnchorInRange = false;
        }

        /// <summary>
        /// Turns input into kite rotation and anchor actions for one fixed step. It outputs how
        /// hard the stick is being waggled for the thrust calculation. Rotations are kept as
        /// separate RotX, RotY and RotZ quaternions and recombined into the entity rotation at the
        /// end of each branch.
        /// </summary>
        public void UpdateControls(GameManager game, Kite kite, bool flapping, RunTime runTime, out float waggleFactor)
        {
            float dt = runTime.FrameTime;

            waggleFactor = 0.0f;

            Vector2 input = game.Controller.MouseAnalogL;

            // Grabbing, by gamepad A or left mouse, is what keeps the kite tied. Releasing it
            // while anchored either hops to another anchor or lets go.
            bool grabbing = game.Controller.Held(Button.A) || game.Controller.Held(Button.MouseLB);

            // Steered mode, used while flapping or tethered: sideways input yaws and spins the
            // kite, and forward input pitches it.
            if(flapping || kite.Anchored)
            {
                float absVert = input.X;
                if(absVert < 0.0f)
                    absVert = -absVert;

                //Vertical is yaw
                Quaternion target = Quaternion.CreateFromAxisAngle(Vector3.UnitY, input.X * 1.5f);
                // The yaw eases toward up to 1.5 rad at a rate scaled by stick deflection, then
                // relaxes toward identity by dt. With the stick released, yaw decays back to
                // neutral.
                target = Quaternion.Lerp(kite.RotY, target, dt * 1.5f * absVert);
                kite.RotY = Quaternion.Lerp(target, Quaternion.Identity, dt);

                // Continuous spin about Z. A full sideways stick at dt 1/60 turns -0.025 * pi/2,
                // about 0.039 rad per step, roughly 2.4 rad/s.
                float targetVert = -input.X * dt * 1.5f;
                Quaternion vertSpin = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, targetVert*MathHelper.PiOver2);
                kite.RotZ = Quaternion.Multiply(kite.RotZ, vertSpin);

                float absHorz = input.Y;
                if(absHorz < 0.0f)
                    absHorz = -absHorz;

                // Combined stick deflection clamped to 0 to 1. It is halved later before being
                // returned.
                waggleFactor = MathUtil.Saturate(absHorz + absVert);

                float downFlip = 1.0f;

                if(m_inverse)
                    downFlip = -1.0f;

                //Horizontal is pitch
                Quaternion targetHor = Quaternion.CreateFromAxisAngle(Vector3.UnitX, downFlip*input.Y*MathHelper.PiOver2*0.9f);
                targetHor = Quaternion.Lerp(kite.RotX, targetHor, dt * 1.5f * absHorz);
                kite.RotX = Quaternion.Lerp(targetHor, Quaternion.Identity, dt * 0.2f);

                // The final orientation is RotZ * (RotX * RotY); the same order is used in the
                // free branch below.
                Quaternion rot = Quaternion.Multiply(kite.RotX, kite.RotY);
                rot = Quaternion.Multiply(kite.RotZ, rot);
                kite.Entity.Spatial.Rotation = rot;
 
            }
            else
            {
                float absHorz = input.Y;
                if(absHorz < 0.0f)
                    absHorz = -absHorz;

                float absVert = input.X;
                if(absVert < 0.0f)
                    absVert = -absVert;

                waggleFactor = MathUtil.Saturate(absHorz + absVert);

               float downFlip = 1.0f;
                    
               if(m_inverse)
                   downFlip = -1.0f;
                    

                // Free flight: any stick deflection over 0.01 steers directly. Otherwise the wind
                // turns and pitches the kite.
                if (waggleFactor > 0.01f)
                {
                    #region Free and waggling

                    //Horizontal is pitch
                    Quaternion targetHor = Quaternion.CreateFromAxisAngle(Vector3.UnitX, downFlip * input.Y * MathHelper.PiOver2 * 0.9f);
                    // Pitch eases at twice the steered-mode rate, i.e. dt * 3 * |Y|.
                    kite.RotX = Quaternion.Lerp(kite.RotX, targetHor, dt * 1.5f * absHorz * 2.0f);

                    // Yaw is first pulled back toward identity and then toward the stick target,
                    // both at dt * 4, in the same step.
                    kite.RotY = Quaternion.Lerp(kite.RotY, Quaternion.Identity, dt * 4.0f);

                    float targetSteering = -input.X * dt;

                    // The shoulder buttons add or remove a full dt each. Scaled by 3 below, one
                    // held shoulder alone spins at 3 rad/s.
                    if (game.Controller.Held(Button.ShoulderL)) targetSteering += dt;
                    if (game.Controller.Held(Button.ShoulderR)) targetSteering -= dt;

                    Quaternion vertSpin = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, targetSteering * 1.5f * 2.0f);
                    vertSpin = Quaternion.Multiply(kite.RotZ, vertSpin);
                    kite.RotZ = vertSpin;

                    Quaternion targetVert = Quaternion.CreateFromAxisAngle(Vector3.UnitY, input.X * 1.5f);
                    kite.RotY = Quaternion.Lerp(kite.RotY, targetVert, dt * 4.0f);


                    #endregion
                }
                else
                {
                    #region Free and in Wind

                    //Pitch and Steering in wind
                    Vector3 windVelocity = game.Scenarios.World.Wind.GetWindVelocity(kite.Entity.Spatial.Position);

                    Quaternion rotZ = kite.RotZ;
                    Vector3 rightDirection = Vector3.Transform(Vector3.UnitX, rotZ);

                    // Example: with wind (4,0,0) and the right axis along X, the factor is -4 *
                    // 0.25 * dt, a spin of -1 rad/s.
                    float windFactor = -Vector3.Dot(rightDirection, windVelocity);
                    windFactor = windFactor * dt * 0.25f;
                    Quaternion steering = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, windFactor);
                    kite.RotZ = Quaternion.Multiply(rotZ, steering);

                    Quaternion rotX = kite.RotX;
                    Vector3 upDirection = Vector3.Transform(Vector3.UnitZ, rotX);

                    // horzRatio is zero unless up.Z squared exceeds 0.5, i.e. the kite's up axis
                    // is within 45 degrees of vertical. At exactly flat it is 0.5.
                    float horzRatio = MathUtil.Saturate(upDirection.Z * upDirection.Z - 0.5f);

                    windFactor = Vector3.Dot(upDirection, windVelocity);
                    windFactor = windFactor * horzRatio;
                    // The pitch rate is wind along up, times horzRatio, times up.Z squared, times
                    // dt. It fades to nothing as the kite tilts.
                    windFactor = windFactor * dt * (upDirection.Z * upDirection.Z);
                    Quaternion pitching = Quaternion.CreateFromAxisAngle(Vector3.UnitX, windFactor);
                    kite.RotX = Quaternion.Multiply(rotX, pitching);
                    #endregion
                }

                Quaternion rot = Quaternion.Multiply(kite.RotX, kite.RotY);
                rot = Quaternion.Multiply(kite.RotZ, rot);
                kite.Entity.Spatial.Rotation = rot;
            }

            // The returned waggle factor ranges from 0 to 0.5, so thrust in UpdatePhysics gains at
            // most 1 + 0.5 * 1.5 = 1.75 times.
            waggleFactor *= 0.5f;
            if (kite.Anchored)
            {
                // Letting go while another anchor is in range moves the tether to that anchor,
                // which lets the player hop between moorings. With none in range the kite is
                // released.
                if (!grabbing)
                {
                    if(kite.AnchorInRange)
                    {
                        kite.Anchored = true;
                        kite.AnchorIndex = kite.AnchorInRangeIndex;
                        // The stored tether length is the distance to the new anchor at the moment
                        // of attaching, floored at MinAnchorDistance.
                        float dist = kite.AnchorInRangeDistance;
                        
                        if (dist < MinAnchorDistance)
                            dist = MinAnchorDistance;

                        kite.AnchorDistance = dist;
                        kite.Taut = false;
                        // Searches again so the in-range data now excludes the anchor just taken.
                        GetInRangeMoorings(game, kite);
                    }
                    else
                    {
                        kite.Taut = false;
                        kite.Anchored = false;
                    }
                }
                else
                {
                    // The right trigger lets line out and the left reels it in. A held mouse wheel
                    // direction adds a fixed 10, overpowering the triggers.
                    float spoolSpeed = game.Controller.TriggerR - game.Controller.TriggerL;

                    spoolSpeed += game.Controller.Held(Button.MouseScrollDown) ? -10.0f : 0.0f;
                    spoolSpeed += game.Controller.Held(Button.MouseScrollUp) ? 10.0f : 0.0f;

                    if (spoolSpeed < -0.01f)
                        ReelingIn = true;
                    else if (spoolSpeed > 0.01f)
                        ReelingOut = true;

                    spoolSpeed = spoolSpeed * dt;

                    // Reel speed scales with how much line is out, never below half speed. At
                    // length 10, the ratio is (10-1)/15 = 0.6.
                    float ratio = (kite.AnchorDistance - MinAnchorDistance) / MaxAnchorDistance;

                    if (ratio < 0.5f)
                        ratio = 0.5f;

                    // Example: full right trigger at dt 1/60 and length 10 adds 8 * (1/60) * 0.6 =
                    // 0.08 units per step. The result is then clamped to 1 to 15.
                    float targetAnchorDistance = kite.AnchorDistance + 8.0f * spoolSpeed * ratio;

                    if (targetAnchorDistance < MinAnchorDistance)
                        targetAnchorDistance = MinAnchorDistance;
                    else if (targetAnchorDistance > MaxAnchorDistance)
                        targetAnchorDistance = MaxAnchorDistance;

                    kite.AnchorDistance = targetAnchorDistance;
                }
            }
            else
            {
                // A free kite only attaches while grabbing with an anchor in range. It does not
                // detach here, since that is handled in the anchored branch above.
                if(grabbing && kite.AnchorInRange)
                {
                    kite.Anchored = true;
                    kite.AnchorIndex = kite.AnchorInRangeIndex;
                    float dist = kite.AnchorInRangeDistance;
                    
                    if (dist < MinAnchorDistance)
                        dist = MinAnchorDistance;

                    kite.AnchorDistance = dist;
                    // Refreshes in-range data so the attached anchor is excluded from the next hop
                    // search.
                    GetInRangeMoorings(game, kite);
                }
            }
        }

        #endregion

        #region Physics

        /// <summary>
        /// Computes the extra airflow the tether adds (returned as wind) and pulls the kite back
        /// onto the line's length. Kite.Taut is written at the end. A stationary kite gets no force
        /// and is marked not taut.
        /// </summary>
        public void UpdateMooringPhysics(World world, Kite kite, out Vector3 wind, float frameTime)
        {
            bool taut = false;

            Vector3 anchorPos = world.Moorings.Anchors[kite.AnchorIndex].Position;
            Vector3 kitePos = kite.Entity.Spatial.Position;

            // Unit vector from the anchor to the kite. distSq keeps the unnormalized squared
            // distance for the length check below.
            Vector3 directionFromAnchor = kitePos - anchorPos;
            float distSq = directionFromAnchor.LengthSquared();
            directionFromAnchor.Normalize();

            wind = new Vector3();

            Vector3 kiteVelocity = kite.Velocity;

            if (kiteVelocity.LengthSquared() > 0.0f)
            {
                Vector3 kiteDirection = kiteVelocity;
                kiteDirection.Normalize();

                bool headingToAnchor = false;

                Vector3 cross;
                Vector3.Cross(ref directionFromAnchor, ref kiteDirection, out cross);

                if (!kite.Taut && headingToAnchor)
                {
                    taut = true;

                    if (cross.Z < 0.0f)
                        kite.TautCW = true;
                    else
                        kite.TautCW = false;

                    if (kite.TautCW)
                        kite.RotX = Quaternion.Identity;
                    else
                        kite.RotX = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathHelper.Pi);
                }
                else if (headingToAnchor)
                {
                    taut = true;
                }

                Vector3.Cross(ref cross, ref directionFromAnchor, out cross);
                cross.Normalize();

                Vector3 up = world.Moorings.Anchors[kite.AnchorIndex].Up;
                Vector3 fromBase;
                // Two cross products with the anchor's up vector remove the up component from the
                // tether direction. fromBase is that direction flattened onto the anchor's base
                // plane.
                Vector3.Cross(ref up, ref directionFromAnchor, out fromBase);
                Vector3.Cross(ref fromBase, ref up, out fromBase);
                fromBase.Normalize();


                // The phase advances 0.2 per second and wraps to 0 past 1, giving a 5-second
                // cycle.
                float windSine = m_mooringWindSine + frameTime * 0.2f;

                if (windSine > 1.0f)
                    windSine = 0.0f;

                m_mooringWindSine = windSine;

                // These steps fold the sawtooth into a triangle running from 1 down to 0.5 and
                // back to 1. Example: phase 0.25 gives -0.25, then -0.5, then 0.5, then 0.75.
                windSine = windSine - 0.5f;

                windSine = windSine * 2.0f;

                if (windSine < 0.0f)
                    windSine = -windSine;

                windSine = windSine * 0.5f + 0.5f;


                float speed = kiteVelocity.Length();

                if (Flapping)
                {
                    Vector3 target = cross * speed;
                    // While flapping, the tether contributes only a fixed upward push of 10.
                    wind.Z = 10.0f;
                }
                else
                {
                    // The gust follows the tether direction, mirrored so it never points down. Its
                    // strength of 20 * windSine ranges from 10 to 20.
                    Vector3 pitchTarget = directionFromAnchor;
                    if (pitchTarget.Z < 0.0f)
                        pitchTarget.Z = -pitchTarget.Z;

                    if (ReelingIn)
                    {
                        // Reeling in gives a full-strength push straight up; reeling out halves
                        // the vertical part before renormalizing, leaning the push outward.
                        windSine = 1.0f;
                        pitchTarget = Vector3.UnitZ;
                    }
                    else if (ReelingOut)
                    {
                        windSine = 1.0f;
                        pitchTarget.Z *= 0.5f;
                        pitchTarget.Normalize();
                    }
                    
                    wind = pitchTarget * 20.0f * windSine;
                }

                // Blends the rest direction toward the flattened base direction at frameTime per
                // step, so the kite settles lower over time.
                directionFromAnchor = Vector3.Lerp(directionFromAnchor, fromBase, frameTime);
                directionFromAnchor.Normalize();

                // The constraint acts only when the kite is moving away from the anchor and has
                // reached or passed the tether length. Moving inward is never resisted.
                if (Vector3.Dot(directionFromAnchor, kiteDirection) > 0.0f && distSq >= (kite.AnchorDistance * kite.AnchorDistance))
                {
                    if (Flapping)
                    {
                        // Flapping against a full tether pays out line at 15 * 0.2 = 3 units per
                        // second, up to MaxAnchorDistance.
                        float newDistance = kite.AnchorDistance + frameTime * MaxAnchorDistance * 0.2f;
                        if (newDistance > MaxAnchorDistance) newDistance = MaxAnchorDistance;
                        kite.AnchorDistance = newDistance;
                    }

                    Vector3 resetPos = directionFromAnchor * kite.AnchorDistance + anchorPos;

                    // A soft constraint: the kite moves frameTime * 10 of the way to the point on
                    // the tether's length, about one sixth of the gap per step at 60 Hz.
                    kitePos = Vector3.Lerp(kitePos, resetPos, frameTime * 10.0f);
                    kite.Entity.Spatial.Position = kitePos;
                }
            }
            kite.Taut = taut;

        }

        /// <summary>
        /// One fixed step of flight. It combines wind, the tether force and the kite's own velocity
        /// into an airflow vector, then applies thrust or reorients the kite. Drag, ground effect,
        /// the speed cap, terrain collision and vertical acceleration follow, and the new position
        /// is written last.
        /// </summary>
        public void UpdatePhysics(World world, Kite kite, RunTime runTime, float waggleFactor, bool flapping)
        {
            float dt = runTime.FrameTime;

            Vector3 mooringForce = new Vector3();

            // Taut only has meaning while tethered, so a free kite always clears it before the
            // mooring code runs.
            if (!kite.Anchored)
                kite.Taut = false;

            if (kite.Anchored)
            {
                UpdateMooringPhysics(world, kite, out mooringForce, dt);
            }

            Vector3 kitePos = kite.Entity.Spatial.Position;
            // pitchAxis is the kite's flattened local Z, its surface normal; faceAxis is local Y.
            // Both come from the rotation written by UpdateControls this step.
            Vector3 pitchAxis = Vector3.Transform(Vector3.UnitZ, kite.Entity.Spatial.Rotation);
            Vector3 faceAxis = Vector3.Transform(Vector3.UnitY, kite.Entity.Spatial.Rotation);

            // This copy is only a direction; the kite's speed stays in kite.Velocity.
            Vector3 kiteVelocity = kite.Velocity;

            if (kiteVelocity.LengthSquared() > 0.0f)
                kiteVelocity.Normalize();

            float terrainHeight = world.Terrain.GetSmoothHeight(kitePos);

            Vector3 terrainNormal;
            const float NormalFar = 0.5f;
            // Terrain under 10 is treated as a flat floor at height 10 with an upward normal.
            if (terrainHeight < 10.0f)
            {
                terrainHeight = 10.0f;
                terrainNormal = Vector3.UnitZ;
            }
            else
            {
                // Samples half a unit ahead along the travel direction. The higher of here and
                // ahead is used as ground, and the normal is taken ahead, so rising slopes are
                // handled early.
                Vector3 farPos = kitePos + kiteVelocity * NormalFar;
                float terrainAhead = world.Terrain.GetSmoothHeight(farPos);
                if (terrainAhead > terrainHeight)
                    terrainHeight = world.Terrain.GetSmoothHeight(farPos);

                terrainNormal = world.Terrain.GetSmoothNormal(farPos);
            }

            // Adds 0.1 of clearance above the ground surface.
            terrainHeight = terrainHeight + 0.1f;

            float tautDampening = 1.0f;
            if (kite.Taut)
            {
                tautDampening = 0.5f * 1.0f;
            }

            float kiteHeight = kitePos.Z - terrainHeight;

            Vector3 wind = world.Wind.GetWindVelocity(kitePos);

            // Relative airflow: wind plus the tether's push, minus the kite's velocity. A taut
            // tether halves the velocity term.
            Vector3 targetVelocity = wind + mooringForce - kite.Velocity * tautDampening;

            const float MinHeiteToInfluenceSpeed = 0.1f;

            //Glide simulation
            if (flapping)
            {
                float maxHeight = kite.MaxHeight;
                float glideFactor = 1.0f;

                if (!kite.Anchored)
                {
                    float surfaceAmount = Vector3.Dot(terrainNormal, Vector3.UnitZ);
                    if (surfaceAmount < 0.0f)
                        surfaceAmount = 0.0f;
                    surfaceAmount *= surfaceAmount;
                    surfaceAmount *= surfaceAmount;

                    // Thrust fades with height. For example, max height 20 at height 5 gives 0.75.
                    // SmoothStep clamps this to 0 to 1 and maps it into 0.1 to 1, so 0.75 gives
                    // about 0.86.
                    glideFactor = (maxHeight - kiteHeight) / maxHeight;
                    if (targetVelocity.Length() > MinHeiteToInfluenceSpeed)
                        glideFactor = MathUtil.Max(1.0f, glideFactor);
                    glideFactor = MathHelper.SmoothStep(MinHeiteToInfluenceSpeed, 1.0f, glideFactor);
                }

                // Thrust along the face axis is MaxVelocity, raised by up to 75 percent from
                // waggling, and scaled by the glide factor.
                targetVelocity = targetVelocity + faceAxis * kite.MaxVelocity * (1.0f + waggleFactor * FormFrictionFace) * glideFactor;

                // Turns the direction of travel toward the face axis at dt * 5 while keeping the
                // current speed.
                kiteVelocity = Vector3.Lerp(kiteVelocity, faceAxis, dt * 5.0f);

                if (kiteVelocity.LengthSquared() > 0.0f)
                {
                    kiteVelocity.Normalize();
                    kite.Velocity = kiteVelocity * kite.Velocity.Length();
                }
            }
            else //Pitch and yaw calculation
            {
                Vector3 pitchMatchTo = targetVelocity;

                // The length check compares the squared airflow length against 0.1.
                if (pitchMatchTo.LengthSquared() > MinHeiteToInfluenceSpeed)
                {
                    pitchMatchTo.Normalize();

                    // A free kite moving with the airflow turns to face the opposite way, so it
                    // keeps facing into the flow.
                    if(Vector3.Dot(pitchMatchTo, kiteVelocity) > 0.0f && !kite.Anchored)
                        pitchMatchTo = -pitchMatchTo;

                    // Yaw is eased at dt * 0.5 toward a target from MathUtil.CreateRotation, built
                    // on the horizontal part of the reversed airflow.
                    Vector3 yawVelocity = -pitchMatchTo;
                    yawVelocity.Z = 0.0f;

                    if (yawVelocity.LengthSquared() > 0.0f)
                    {
                        yawVelocity.Normalize();
                        Quaternion targetZ = MathUtil.CreateRotation(ref yawVelocity, Vector3.UnitZ);
                        kite.RotZ = Quaternion.Lerp(kite.RotZ, targetZ, dt * 0.5f);
                    }

                    Vector3 pitchVelocity = pitchMatchTo;

                    // Only the airflow's vertical part shapes the pitch target; X is dropped and Y
                    // fixed at 0.5 before normalizing.
                    pitchVelocity.Y = 0.5f;
                    pitchVelocity.X = 0.0f;

                    if (pitchVelocity.LengthSquared() > 0.0f)
                    {
                        pitchVelocity.Normalize();
                        Quaternion targetX = MathUtil.CreateRotation(ref pitchVelocity, Vector3.UnitZ);
                        kite.RotX = Quaternion.Lerp(kite.RotX, targetX, dt * 0.5f);
                    }

                    kite.RotY = Quaternion.Lerp(kite.RotY, Quaternion.Identity, dt);
                }
            }

            // Acceleration is integrated before drag. Only its Z is set by this method, at the end
            // of each step, so it takes effect a step later.
            kite.Velocity = kite.Velocity + kite.Acceleration * dt;

            float windSpeed = targetVelocity.Length();

            if (windSpeed > 0.0f)
            {
                const float FormFrictionUpDividor = 5.0f;

                float upwardsAssist = 0.0f;
                float upwardsFace = 0.0f;

                // Ground effect only acts between 0 and 5 units above the ground.
                if (kiteHeight > 0.0f && kiteHeight < FormFrictionUpDividor)
                {
                    float surfaceAmount = Vector3.Dot(pitchAxis, terrainNormal);

                    if (surfaceAmount < 0.0f)
                        surfaceAmount = -surfaceAmount;

                    // Folds the kite-to-ground alignment into 0.5 (perpendicular) to 1 (parallel).
                    surfaceAmount = (surfaceAmount + 1.0f) * 0.5f;

                    float heightAmount = 0f;
                    if (flapping)
                    {
                        if (kiteHeight < 1.0f)
                        {
                            heightAmount = kiteHeight;
                            // The lift cushion rises toward 1 near the ground: below 1 unit when
                            // flapping, below 4 otherwise. Example: gliding at height 2 gives 1 -
                            // SmoothStep(0,1,0.5) = 0.5.
                            heightAmount = 1.0f - MathHelper.SmoothStep(0.0f, 1.0f, heightAmount);
                        }
                    }
                    else if (kiteHeight < 4.0f)
                    {
                        heightAmount = kiteHeight * 0.25f;
                        heightAmount = 1.0f - MathHelper.SmoothStep(0.0f, 1.0f, heightAmount);
                    }
                    upwardsFace = heightAmount * surfaceAmount;

                    // Positive when heading into the ground, fading linearly to zero at height 5.
                    // It drives the arc correction below.
                    float downwardsDistance = (1.0f - kiteHeight * 0.2f) * -Vector3.Dot(kiteVelocity, terrainNormal);

                    upwardsAssist = downwardsDistance * surfaceAmount;
                }

                Vector3 windDirection = targetVelocity;

                if (windDirection.LengthSquared() > 0.0f)
                    windDirection.Normalize();

                float dotFace = Vector3.Dot(pitchAxis, windDirection);
                // Only the magnitude of face exposure matters; faceDirection keeps the force
                // pushing with the airflow through whichever side faces it.
                bool reverseFace = dotFace < 0.0f;
                float faceAmount = dotFace;
                float faceDirection = 1.0f;

                if (reverseFace)
                {
                    faceDirection = -1.0f;
                    faceAmount = -faceAmount;
                }

                float speedAmount = Vector3.Dot(faceAxis, windDirection);
                bool reverseSpeed = speedAmount < 0.0f;

                // Along the face axis, a forward flow counts 1.5 times, a backward flow counts -1,
                // and a backward flow while taut counts -0.5.
                float speedDirection = 1.0f;
                if (reverseSpeed)
                {
                    speedDirection = -1.0f;
                    speedAmount = -speedAmount;
                    if (kite.Taut)
                        speedDirection = -0.5f;
                }
                else
                {
                    speedDirection = FormFrictionFace;
                }

                float resistance = MathUtil.Lerp(speedAmount, 0.0f, FormFrictionForward);
                float aerodynamic = MathUtil.Lerp(faceAmount, FormFrictionForward, FormFrictionFace);

                Vector3 resistanceForce = pitchAxis * aerodynamic * faceDirection;

                resistanceForce = resistanceForce + faceAxis * resistance * speedDirection;

                Vector3 normal = terrainNormal;
                normal.Normalize();

                resistanceForce = resistanceForce + normal * upwardsFace;

                // Drag grows with the square of airflow speed: the direction terms and the ground
                // cushion are scaled by windSpeed squared times 0.1.
                Vector3 frictionForce = resistanceForce * windSpeed * windSpeed * FormFrictionSide;

                kite.Velocity = kite.Velocity + frictionForce * dt;

                // Only a slack or free kite is steered by the ground arc and by the wind's
                // momentum.
                if (!kite.Taut)
                {
                    kiteVelocity = kite.Velocity;

                    if (kiteVelocity.LengthSquared() > 0.0f)
                    {
                        kiteVelocity.Normalize();

                        if (upwardsAssist > 0.0f)
                        {
                            // Two cross products with the terrain normal give the part of the
                            // velocity parallel to the ground. The velocity bends toward it at dt
                            // * upwardsAssist while keeping its speed.
                            Vector3 arcDir = Vector3.Cross(terrainNormal, kiteVelocity);
                            arcDir = Vector3.Cross(arcDir, terrainNormal);

                            if (arcDir.LengthSquared() > 0.0f)
                            {
                                arcDir.Normalize();

                                Vector3 arcVel = Vector3.Lerp(kiteVelocity, arcDir, dt * upwardsAssist);
                                arcVel.Normalize();
                                kite.Velocity = arcVel * kite.Velocity.Length();
                            }
                        }


                        // Velocity is dragged toward the raw wind vector by dt times the wind
                        // speed, capped at 10. Flapping cuts the rate to a tenth; for example,
                        // wind of 5 at dt 1/60 blends about 8 percent per step.
                        Vector3 momentum = wind;
                        float momentumSpeed = wind.Length();

                        if (momentumSpeed > 0.01f)
                        {
                            if (flapping) momentumSpeed *= 0.1f;

                            momentum.Normalize();
                            const float MaxInfluence = 10.0f;
                            if (momentumSpeed > MaxInfluence) momentumSpeed = MaxInfluence;

                            kite.Velocity = Vector3.Lerp(kite.Velocity, wind, dt * momentumSpeed);
                        }
                    }
                }
            }

            // Above MaxVelocity the speed is rescaled, and it is never allowed past 1.5 times
            // MaxVelocity.
            if (kite.Velocity.LengthSquared() > kite.MaxVelocity * kite.MaxVelocity)
            {
                float kiteSpeed = kite.Velocity.Length();
                if (kiteSpeed > kite.MaxVelocity * FormFrictionFace) kiteSpeed = kite.MaxVelocity * FormFrictionFace;
                kite.Velocity.Normalize();
                kite.Velocity = kite.Velocity * MathUtil.Clamp(dt * 4.0f, kiteSpeed, kite.MaxVelocity);
            }

            kitePos += kite.Velocity * dt;

            kiteHeight = kitePos.Z - terrainHeight;

            // Below ground plus clearance, the kite is pushed back out along the terrain normal by
            // the penetration depth.
            if (kiteHeight < 0.0f)
            {
                float push = -kiteHeight;
                Vector3 pushVec = terrainNormal * push;

                kitePos = kitePos + pushVec;

                // dotPush is negative unless velocity along the normal exceeds 0.5. Example:
                // diving straight in at speed 3 gives -7, a loss of 7 * dt, about 0.12 per step.
                // No change is made if the loss would exceed the speed or the speed is at most
                // 0.001.
                float dotPush = Vector3.Dot(kite.Velocity, terrainNormal) * 2.0f - 1.0f;
                if (dotPush < 0.0f)
                {
                    const float MinVelocity = 0.001f;
                    float adjust = (dotPush) * dt;
                    float kiteSpeed = kite.Velocity.Length();
                    if (kiteSpeed > -adjust && kiteSpeed > MinVelocity)
                    {
                        kiteSpeed = kiteSpeed + adjust;
                        kite.Velocity.Normalize();
                        kite.Velocity *= kiteSpeed;
                    }
                }

                // On contact, vertical acceleration is reset to a small upward 0.1.
                kite.Acceleration.Z = 0.1f;
            }
            else
            {
                const float AccDividor = 100.0f;

                // groundDot is 0 when the face axis is vertical and 1 when it is horizontal.
                float groundDot = Vector3.Dot(faceAxis, Vector3.UnitZ);

                if (groundDot < 0.0f) groundDot = -groundDot;
                groundDot = 1.0f - groundDot;
                float accForce = windSpeed;
                if (accForce < wind.Length()) accForce = wind.Length();

                // Stronger airflow over a horizontal face axis cancels the downward pull. Example:
                // flow 5 with groundDot 1 gives 25/100 = 0.25, then 0.75, then 0.5625, so a target
                // of -5.625 when it applies.
                float accAmount = accForce * accForce * groundDot / AccDividor;

                if (accAmount > 1.0f) accAmount = 1.0f;
                accAmount = 1.0f - accAmount;

                float targetAccel = accAmount * accAmount;

                // Uses the previous frame's Flapping property. A gliding kite in wind stronger
                // than 1 gets a zero target; otherwise the target is scaled to a downward pull of
                // up to 10.
                if (!Flapping && wind.Length() > 1.0f)
                {
                    targetAccel *= -0.0f;
                }
                else
                {
                    targetAccel *= -10.0f;
                }

                // Vertical acceleration is eased toward the target through MathUtil.Lerp with dt *
                // 5, not set outright.
                kite.Acceleration.Z = MathUtil.Lerp(dt * 5.0f, kite.Acceleration.Z, targetAccel);
            }
            // The position is written once at the end, after any mooring correction made earlier
            // in the step was read into kitePos.
            kite.Entity.Spatial.Position = kitePos;
        }
        #endregion
    }
}
