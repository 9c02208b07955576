/*
 * Gathers gamepad, keyboard and mouse input into one per-button state keyed by the Button enum,
 * along with analog sticks, triggers, a mouse-derived analog vector and normalized cursor
 * coordinates. Each frame, Update clears a pending "next" state array unless paused. It fills that
 * array from the master gamepad with plain writes, then from mouse and keyboard with OR writes.
 * Finally, PropagateNextStates shifts next into current and current into previous while ticking
 * per-button timers. Queries such as Held, Pushed, Released and UseButton read only the current
 * and previous arrays, so they reflect the last completed Update and report false while Paused.
 * Rumble requests queue in a list that UpdateVibrations mixes and ages on connected, unpaused
 * frames.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    public class ControllerInput
    {
        //--------------------------------------------------------------------------
        public struct Vibration
        {
            /// <summary>
            /// Seconds left; UpdateVibrations subtracts the frame time from it and drops the entry
            /// once it goes below zero.
            /// </summary>
            public float    Time;
            /// <summary>
            /// UpdateVibrations takes the largest value per motor over all queued entries, so
            /// overlapping entries do not add up.
            /// </summary>
            public float    IntensityLeft;
            public float    IntensityRight;

            public Vibration( float time, float left, float right )
            {
                Time = time;
                IntensityLeft = left;
                IntensityRight = right;
            }
        }

        //--------------------------------------------------------------------------
        public ControllerInput()
        {
            // Gamepad one is the master until PollForMasterController picks another.
            m_masterController = PlayerIndex.One;
            // Every per-button array is indexed by (int)Button, so each Button value used as an
            // index must be below Button.LAST.
            m_buttonNextState = new bool[(int)( Button.LAST )];
            m_buttonState = new bool[(int)(Button.LAST)];
            m_buttonStatePrevious = new bool[ (int)( Button.LAST ) ];
            m_buttonLastPress = new float[ (int)( Button.LAST ) ];
            m_buttonLastUse = new float[ (int)( Button.LAST ) ];
            m_buttonLastUseWait = new float[ (int)( Button.LAST ) ];
            m_buttonHeldTime = new float[ (int)( Button.LAST ) ];

            m_analogStickL = Vector2.Zero;
            m_analogStickR = Vector2.Zero;
            m_analogStickDeltaL = Vector2.Zero;
            m_analogStickDeltaR = Vector2.Zero;

            m_triggerR = 0.0f;
            m_triggerL = 0.0f;
            m_triggerDeltaR = 0.0f;
            m_triggerDeltaL = 0.0f;

            // Initial capacity only; the list grows if more rumble requests are queued.
            m_vibrations = new List<Vibration>( 10 );
            m_pause = false;
            KeyState = new KeyboardState();

            m_lastMousePos = new Vector2();
            MouseCoordinates = new Vector2();
            MouseCoordinatesClicked = new Vector2();
            m_lastMousemoveTime = 0.0f;
            // The mouse starts asleep, so mouse buttons are ignored until Update sees it move or
            // sees a click or scroll wake it.
            SleepyMouse = true;
            CursorMovementFree = false;
            VibrateActive = true;
            // Goes through the clamping setter.
            Sensitivty = 0.7f;
        }

        //--------------------------------------------------------------------------
        public float Sensitivty
        {
            get { return m_sensitivty; }
            // Values outside 0..1 are clamped, e.g. 1.3 is stored as 1.0; Update reshapes this
            // value into the mouse-look gain.
            set { m_sensitivty = MathUtil.Clamp( value, 0.0f, 1.0f ); }
        }

        //--------------------------------------------------------------------------
        public bool Paused
        {
            // Both the flag and a positive remaining time are needed, so Pause(0) or a negative
            // duration never reads as paused even though m_pause becomes true.
            get { return ( m_pause && m_pauseTime > 0.0f ); }
        }

        //--------------------------------------------------------------------------
        public void Unpause()
        {
            // Clears only the flag; m_pauseTime keeps its leftover value, but Paused reads false
            // because the flag is off.
            m_pause = false;
        }

        //--------------------------------------------------------------------------
        public void Pause( float seconds )
        {
            // Replaces any running pause rather than extending it; Update counts m_pauseTime down
            // by the frame time.
            m_pauseTime = seconds;
            m_pause = true;
        }

        //--------------------------------------------------------------------------
        public bool MasterConnected
        {
            // Refreshed at the start of every Update from the master pad's IsConnected, even while
            // paused.
            get { return m_connected; }
        }

        //--------------------------------------------------------------------------
        public PlayerIndex Master
        {
            get { return m_masterController; }
        }

        //--------------------------------------------------------------------------
        public void VibrateFailAction()
        {
            // A short full-strength pulse on the right motor only.
            m_vibrations.Add( new Vibration( 0.1f, 0.0f, 1.0f ) );
        }

        //--------------------------------------------------------------------------
        public void VibrateButtonUse()
        {
            // A faint 0.2 second buzz on both motors, stronger on the right.
            m_vibrations.Add( new Vibration( 0.2f, 0.01f, 0.05f ) );
        }

        //--------------------------------------------------------------------------
        public void Vibrate( float time, float left, float right )
        {
            // Queues rather than replaces: overlapping requests are mixed by taking the maximum
            // per motor.
            m_vibrations.Add( new Vibration( time, left, right ) );
        }

        //--------------------------------------------------------------------------
        public bool PollForMasterController()
        {
            // Keyboard Enter or the left mouse button claims player one without checking that a
            // pad is connected; MasterConnected reports the real pad state after the next Update.
            var kstate = Keyboard.GetState();
            if( kstate.IsKeyDown( Keys.Enter ) || Mouse.GetState().LeftButton == ButtonState.Pressed )
            {
                m_masterController = PlayerIndex.One;
                // When these calls succeed they restart the button's use timer and store a 2
                // second (1 second for the mouse button) wait, so UseButton calls while the same
                // input stays held do not fire again until that wait has passed.
                UseButton( Button.Start, 2.0f );
                UseButton( Button.MouseLB, 1.0f );
                return true;
            }
            // Scans the four gamepad slots in order and takes the first one pressing Start or A;
            // if two press together, the lower index wins.
            for( int i = 0; i < 4; i++ )
            {
                var controllerIndex = (PlayerIndex)( i );
                var state = GamePad.GetState( controllerIndex );
                var buttons = state.Buttons;
                if( buttons.Start == ButtonState.Pressed || buttons.A == ButtonState.Pressed )
                {
                    UseButton( Button.Start, 2.0f );
                    UseButton( Button.A, 2.0f );
                    m_masterController = controllerIndex;
                    return true;
                }
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public void ResetState()
        {
            // Drops all queued rumble and stops the motors on the current master pad immediately.
            m_vibrations.Clear();
            GamePad.SetVibration( m_masterController, 0.0f, 0.0f );
            // Only current and previous states are cleared, so a button still down at the next
            // Update comes back with previous false and current true and reads as Pushed.
            for( int i = 0; i < (int)( Button.LAST ); i++ )
            {
                m_buttonStatePrevious[ i ] = false;
                m_buttonState[ i ] = false;
            }
        }

        //--------------------------------------------------------------------------
        public void UpdateVibrations( float frameTime )
        {
            // count is kept in step with removals below so the loop never reads past the shrinking
            // list.
            int count = m_vibrations.Count;
            float left = 0.0f;
            float right = 0.0f;
            // With vibration disabled, the motors get zero but the entries below still age and
            // expire.
            if( VibrateActive )
            {
                for( int i = 0; i < count; i++ )
                {
                    if( m_vibrations[ i ].IntensityLeft > left )
                    {
                        left = m_vibrations[ i ].IntensityLeft;
                    }
                    if( m_vibrations[ i ].IntensityRight > right )
                    {
                        right = m_vibrations[ i ].IntensityRight;
                    }
                }
            }
            // Intensities are applied before aging, so an entry queued before this call rumbles
            // for at least one call.
            GamePad.SetVibration( m_masterController, left, right );
            for( int i = 0; i < count; i++ )
            {
                float remainingTime = m_vibrations[ i ].Time;
                remainingTime -= frameTime;
                // Strictly below zero: an entry whose time reaches exactly zero is kept for one
                // more call.
                if( remainingTime < 0.0f )
                {
                    // Swap-remove: the last entry moves into slot i and the list shrinks by one;
                    // order does not matter because only maxima are used. Decrementing i makes the
                    // loop examine the moved entry in this same pass.
                    m_vibrations[ i ] = m_vibrations[ count - 1 ];
                    m_vibrations.RemoveAt( count - 1 );
                    --count;
                    --i;
                }
                else
                {
                    // Vibration is a struct, so the list indexer yields a copy; the changed copy
                    // must be written back or the countdown would be lost.
                    Vibration vibration = m_vibrations[ i ];
                    vibration.Time = remainingTime;
                    m_vibrations[ i ] = vibration;
                }
            }
        }

        //--------------------------------------------------------------------------
        public void Update( Vector2 windowSize, bool isActive, bool mouseActive, float frameTime, out bool mouseVisible )
        {
            // Only the master pad is read; other pads are ignored after PollForMasterController.
            var state = GamePad.GetState( m_masterController );
            bool isConnected = state.IsConnected;
            m_connected = isConnected;

            // While paused, next states are neither cleared nor refilled, so the arrays keep their
            // pre-pause values.
            if( Paused )
            {
                float remainingPause = m_pauseTime - frameTime;
                m_pauseTime = remainingPause;
                // When the pause runs out here, the input blocks below already run this frame, but
                // ClearNextStates was skipped, so this one frame builds on the pre-pause next
                // states.
                if( remainingPause <= 0.0f )
                {
                    m_pause = false;
                }
            }
            else
            {
                // Resets every next state plus the trigger values, so each source below only has
                // to report what is down now.
                ClearNextStates();
            }

            // Gamepad input is written first with plain SetNextState calls; mouse and keyboard
            // later OR into the same slots, so either device can hold a button.
            if( isConnected && Paused == false )
            {
                // Rumble mixes and ages only while the pad is connected and unpaused; otherwise
                // queued entries wait.
                UpdateVibrations( frameTime );

                var buttons = state.Buttons;
                SetNextState( Button.Back, buttons.Back == ButtonState.Pressed );
                SetNextState( Button.Start, buttons.Start == ButtonState.Pressed );
                SetNextState( Button.ShoulderL, buttons.LeftShoulder == ButtonState.Pressed );
                SetNextState( Button.ShoulderR, buttons.RightShoulder == ButtonState.Pressed );
                SetNextState( Button.StickL, buttons.LeftStick == ButtonState.Pressed );
                SetNextState( Button.StickR, buttons.RightStick == ButtonState.Pressed );
                SetNextState( Button.X, buttons.X == ButtonState.Pressed );
                SetNextState( Button.Y, buttons.Y == ButtonState.Pressed );
                SetNextState( Button.A, buttons.A == ButtonState.Pressed );
                SetNextState( Button.B, buttons.B == ButtonState.Pressed );
                var dpad = state.DPad;
                SetNextState( Button.PadL, dpad.Left == ButtonState.Pressed );
                SetNextState( Button.PadR, dpad.Right == ButtonState.Pressed );
                SetNextState( Button.PadU, dpad.Up == ButtonState.Pressed );
                SetNextState( Button.PadD, dpad.Down == ButtonState.Pressed );
                var triggers = state.Triggers;
                float triggerL = triggers.Left;
                float triggerR = triggers.Right;
                // Any trigger pull above 1% counts as the trigger button being down, while the raw
                // 0..1 value is kept for TriggerL and TriggerR.
                const float triggerThreshold = 0.01f;
                SetNextState( Button.TriggerL, ( triggerL > triggerThreshold ) );
                SetNextState( Button.TriggerR, ( triggerR > triggerThreshold ) );
                m_triggerL = triggerL;
                m_triggerR = triggerR;
                var thumbsticks = state.ThumbSticks;
                Vector2 analogL = thumbsticks.Left;
                m_analogStickL = analogL;
                Vector2 analogR = thumbsticks.Right;
                m_analogStickR = analogR;
                // Compared against the squared length, so a stick counts as pushed only beyond a
                // magnitude of about 0.316 (0.316 squared is 0.1).
                const float analogThreshold = 0.1f;
                SetNextState( Button.AnalogL, ( analogL.LengthSquared() > analogThreshold ) );
                SetNextState( Button.AnalogR, ( analogR.LengthSquared() > analogThreshold ) );
            }
            // Accumulates every frame, including while paused or with the mouse inactive, so a
            // long pause can leave the mouse sleepy.
            m_lastMousemoveTime += frameTime;
            if( !Paused && mouseActive )
            {
                var mouseState = Mouse.GetState();
                // In locked mode m_lastMousePos is the window center, so any cursor offset from
                // the center counts as movement.
                bool mouseMove = ( (float)mouseState.X - m_lastMousePos.X != 0.0f || (float)mouseState.Y - m_lastMousePos.Y != 0.0f );
                if( mouseMove )
                {
                    m_lastMousemoveTime = 0.0f;
                }
                // Two seconds without movement puts the mouse to sleep; mouse buttons and area
                // queries are then ignored.
                bool sleepy = m_lastMousemoveTime > 2.0f;
                SleepyMouse = sleepy;
                // Normalized to the window: x = 640 in a 1280 wide window gives 0.5, and positions
                // outside the window fall below 0 or above 1.
                MouseCoordinates.X = (float)mouseState.X / windowSize.X;
                MouseCoordinates.Y = (float)mouseState.Y / windowSize.Y;
                // Difference of the cumulative wheel counter since the last unpaused, mouse-active
                // frame; only its sign is used.
                int wheelDelta = mouseState.ScrollWheelValue - m_lastMouseWheelValue;
                if( sleepy == false )
                {
                    SetNextStatePreserved( Button.MouseLB, mouseState.LeftButton == ButtonState.Pressed );
                    SetNextStatePreserved( Button.MouseMB, mouseState.MiddleButton == ButtonState.Pressed );
                    SetNextStatePreserved( Button.MouseRB, mouseState.RightButton == ButtonState.Pressed );
                    SetNextStatePreserved( Button.MouseScrollUp, ( wheelDelta > 0 ) );
                    SetNextStatePreserved( Button.MouseScrollDown, ( wheelDelta < 0 ) );
                }
                else
                {
                    // A sleepy mouse only wakes: the click or scroll itself is swallowed, and
                    // since sleepy was computed above, buttons register from the next frame on.
                    if( mouseState.LeftButton == ButtonState.Pressed ||
                        mouseState.MiddleButton == ButtonState.Pressed ||
                        mouseState.RightButton == ButtonState.Pressed ||
                        wheelDelta > 0 || wheelDelta < 0 )
                    {
                        m_lastMousemoveTime = 0.0f;
                    }
                }
                m_lastMouseWheelValue = mouseState.ScrollWheelValue;

                // Free mode leaves the OS cursor in place and shows it unless asleep; the other
                // branch turns relative mouse motion into a stick-like vector and recenters the
                // cursor each frame.
                if( CursorMovementFree )
                {
                    mouseVisible = !sleepy;
                    m_lastMousePos.X = mouseState.X;
                    m_lastMousePos.Y = mouseState.Y;
                }
                else
                {
                    mouseVisible = false;
                    float diffX = (float)mouseState.X - m_lastMousePos.X;
                    float diffY = (float)mouseState.Y - m_lastMousePos.Y;
                    // Guards the division below; this raised value is also the frame time later
                    // passed to PropagateNextStates.
                    if( frameTime < 0.001f ) { frameTime = 0.001f; }
                    float sens = Sensitivty;
                    // Gain curve: below 0.5 the value is doubled (0.25 gives 0.5); otherwise (s +
                    // 0.5)^4 - 0.5, so the default 0.7 gives 1.2^4 - 0.5 = 1.5736 and 1.0 gives
                    // 4.5625.
                    if( sens < 0.5f ) { sens *= 2.0f; }
                    else
                    {
                        sens += 0.5f;
                        sens *= sens;
                        sens *= sens;
                        sens -= 0.5f;

                    }
                    // Turns a pixel offset into stick units per frame time: at 60 fps with gain
                    // 1.5736 the scalar is 0.001 * 1.5736 / 0.01667 ≈ 0.0944, so a 5 pixel move
                    // gives about 0.47 before clamping. Y is negated so moving the mouse up gives
                    // positive Y, like a stick.
                    float scalar = 0.001f * sens / frameTime;
                    Vector2 analog = new Vector2( diffX * scalar, -diffY * scalar );
                    analog = MathUtil.Clamp( analog, -1.0f, 1.0f );
                    // Recentering keeps the cursor off the window edge; the stored last position
                    // matches the center, so the next frame's offset is measured from it.
                    Mouse.SetPosition( ( int )( windowSize.X * 0.5f ), ( int )( windowSize.Y * 0.5f ) );
                    m_lastMousePos = new Vector2( (int)( windowSize.X * 0.5f ), (int)( windowSize.Y * 0.5f ) );

                    // Smoothing: at 60 fps the factor is about 0.167, so the vector moves a sixth
                    // of the way to the new value each frame; at 10 fps or slower it snaps fully.
                    float interpolate = frameTime * 10.0f;
                    if( interpolate > 1.0f )
                    {
                        interpolate = 1.0f;
                    }
                    analog = Vector2.Lerp( m_mouseAnalog, analog, interpolate );
                    m_mouseAnalog = analog;
                    // ORs with any earlier MouseAnalog state; the threshold again means a
                    // magnitude above about 0.316.
                    SetNextState( Button.MouseAnalog, ( GetNextState( Button.MouseAnalog ) || analog.LengthSquared() > 0.1f ) );
                }
                // Captured only on this branch; KeyDown reads this snapshot, which is not
                // refreshed while paused or with the mouse inactive.
                KeyState = Keyboard.GetState();

                // Starts from whether the pad stick already exceeded its dead zone this frame.
                bool analogL = GetNextState( Button.AnalogL );
                Vector2 leftStick = m_analogStickL;
                // E/D/F/S nudge the left stick up, down, right and left by 0.1 and clamp to that
                // half-axis, e.g. Y at -0.5 with E held becomes -0.4, then clamps to 0. With no
                // pad connected the stick keeps last frame's value, so holding E ramps Y by 0.1
                // per frame and reaches 1.0 after ten frames.
                if( KeyState.IsKeyDown( Keys.E ) )
                {
                    leftStick.Y += 0.1f;
                    leftStick.Y = MathUtil.Clamp( leftStick.Y, 0.0f, 1.0f );
                    analogL = true;
                }
                if( KeyState.IsKeyDown( Keys.D ) )
                {
                    leftStick.Y += -0.1f;
                    leftStick.Y = MathUtil.Clamp( leftStick.Y, -1.0f, 0.0f );
                    analogL = true;
                }
                if( KeyState.IsKeyDown( Keys.F ) )
                {
                    leftStick.X += 0.1f;
                    leftStick.X = MathUtil.Clamp( leftStick.X, 0.0f, 1.0f );
                    analogL = true;
                }
                if( KeyState.IsKeyDown( Keys.S ) )
                {
                    leftStick.X += -0.1f;
                    leftStick.X = MathUtil.Clamp( leftStick.X, -1.0f, 0.0f );
                    analogL = true;
                }
                m_analogStickL = leftStick;
                SetNextState( Button.AnalogL, analogL );
                // A pad stick inside the dead zone with no key held is reported as exactly zero.
                if( !analogL )
                {
                    m_analogStickL = Vector2.Zero;
                }

                bool analogR = GetNextState( Button.AnalogR );
                Vector2 rightStick = m_analogStickR;
                if( KeyState.IsKeyDown( Keys.I ) )
                {
                    rightStick.Y += 0.1f;
                    rightStick.Y = MathUtil.Clamp( rightStick.Y, 0.0f, 1.0f );
                    analogR = true;
                }
                if( KeyState.IsKeyDown( Keys.K ) )
                {
                    rightStick.Y += -0.1f;
                    rightStick.Y = MathUtil.Clamp( rightStick.Y, -1.0f, 0.0f );
                    analogR = true;
                }
                if( KeyState.IsKeyDown( Keys.L ) )
                {
                    rightStick.X += 0.1f;
                    rightStick.X = MathUtil.Clamp( rightStick.X, 0.0f, 1.0f );
                    analogR = true;
                }
                if( KeyState.IsKeyDown( Keys.J ) )
                {
                    rightStick.X += -0.1f;
                    rightStick.X = MathUtil.Clamp( rightStick.X, -1.0f, 0.0f );
                    analogR = true;
                }
                m_analogStickR = rightStick;
                // Gives the same result as the plain write used for the left stick, since analogR
                // already includes the earlier next state.
                SetNextStatePreserved( Button.AnalogR, analogR );
                if( !analogR )
                {
                    m_analogStickR = Vector2.Zero;
                }

                // Arrow and letter keys are ORed onto the pad buttons, so keyboard and pad work
                // side by side.
                SetNextStatePreserved( Button.PadD, KeyState.IsKeyDown( Keys.Down ) );
                SetNextStatePreserved( Button.PadU, KeyState.IsKeyDown( Keys.Up ) );
                SetNextStatePreserved( Button.PadL, KeyState.IsKeyDown( Keys.Left ) );
                SetNextStatePreserved( Button.PadR, KeyState.IsKeyDown( Keys.Right ) );
                SetNextStatePreserved( Button.X, KeyState.IsKeyDown( Keys.T ) );
                SetNextStatePreserved( Button.Y, KeyState.IsKeyDown( Keys.Y ) );
                SetNextStatePreserved( Button.A, KeyState.IsKeyDown( Keys.G ) );
                SetNextStatePreserved( Button.B, KeyState.IsKeyDown( Keys.H ) );
                SetNextStatePreserved( Button.ShoulderL, KeyState.IsKeyDown( Keys.U ) );
                SetNextStatePreserved( Button.ShoulderR, KeyState.IsKeyDown( Keys.O ) );
                // Keyboard triggers report a fixed half pull.
                if( KeyState.IsKeyDown( Keys.W ) )
                {
                    m_triggerL = 0.5f;
                    SetNextState( Button.TriggerL, true );
                }
                if( KeyState.IsKeyDown( Keys.R ) )
                {
                    m_triggerR = 0.5f;
                    SetNextState( Button.TriggerR, true );
                }
                SetNextStatePreserved( Button.Start, KeyState.IsKeyDown( Keys.Enter ) || KeyState.IsKeyDown( Keys.Escape ) );
			    SetNextStatePreserved( Button.Back, KeyState.IsKeyDown( Keys.OemTilde ) || KeyState.IsKeyDown( Keys.F1 ) );
            }
            else
            {
                // Paused or mouse inactive: the cursor is reported visible, and no mouse or
                // keyboard input is read this frame.
                mouseVisible = true;
            }
            // Runs even while paused, so previous states catch up to current ones and the time
            // counters keep advancing.
            PropagateNextStates( frameTime );
        }

        //--------------------------------------------------------------------------
        public void SetNextState( Button button, bool pressed )
        {
            // Overwrites, so a later source can clear a button an earlier source set this frame;
            // SetNextStatePreserved combines sources instead.
            m_buttonNextState[ (int)( button ) ] = pressed;
        }

        //--------------------------------------------------------------------------
        public void SetNextStatePreserved( Button button, bool pressed )
        {
            int index = (int)( button );
            // OR write: once any source sets true this frame, the button stays true until
            // ClearNextStates.
            m_buttonNextState[ index ] = ( m_buttonNextState[ index ] || pressed );
        }

        //--------------------------------------------------------------------------
        public bool GetNextState( Button button )
        {
            // Reads the pending state for the frame being built, not what Held returns.
            return m_buttonNextState[ (int)( button ) ];
        }

        //--------------------------------------------------------------------------
        public void ClearNextStates()
        {
            for( int i = 0; i < (int)( Button.LAST ); i++ )
            {
                m_buttonNextState[ i ] = false;
            }
            m_analogStickDeltaL = new Vector2();
            m_analogStickDeltaR = new Vector2();
            m_triggerL = 0.0f;
            m_triggerR = 0.0f;
            m_triggerDeltaL = 0.0f;
            m_triggerDeltaR = 0.0f;
        }

        //--------------------------------------------------------------------------
        public void PropagateNextStates( float frameTime )
        {
            for( int i = 0; i < (int)( Button.LAST ); i++ )
            {
                // Shifts the two-frame window: previous takes the old current, and current takes
                // the pending next state.
                bool current = m_buttonNextState[ i ];
                bool previous = m_buttonState[ i ];
                m_buttonStatePrevious[ i ] = previous;
                m_buttonState[ i ] = current;
                // Pushed reads the arrays just updated, so this detects the new down edge; it
                // returns false while paused, so the counter keeps growing during a pause.
                if( Pushed( (Button)( i ) ) )
                {
                    // tick push time
                    m_buttonLastPress[ i ] = 0.0f;
                }
                else
                {
                    // tick since push time
                    m_buttonLastPress[ i ] += frameTime;
                }
                // tick timer
                m_buttonLastUse[ i ] += frameTime;
                // Hold time counts only frames where both the old and new states are down, so it
                // is still 0 on the first down frame and grows by frameTime from the next one on.
                if( previous && current )
                {
                    // increment hold time
                    m_buttonHeldTime[ i ] += frameTime;
                }
                else
                {
                    m_buttonHeldTime[ i ] = 0.0f;
                }
            }
            // Deltas scale stick and trigger values by elapsed time, e.g. a full right stick (1,
            // 0) at 60 fps gives (0.0167, 0).
            m_analogStickDeltaR = m_analogStickR * frameTime;
            m_analogStickDeltaL = m_analogStickL * frameTime;
            m_triggerDeltaL = m_triggerL * frameTime;
            m_triggerDeltaR = m_triggerR * frameTime;
        }

        //--------------------------------------------------------------------------
        public bool Held( Button button )
        {
            if( m_buttonState[ (int)( button ) ] )
            {
                // Held, Pushed and Released all report false while paused, whatever the stored
                // state.
                return ( !Paused );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public bool Pushed( Button button )
        {
            if( m_buttonStatePrevious[ (int)( button ) ] == false && m_buttonState[ (int)( button ) ] == true )
            {
                return ( !Paused );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public bool Released( Button button )
        {
            if( m_buttonStatePrevious[ (int)( button ) ] == true && m_buttonState[ (int)( button ) ] == false )
            {
                return ( !Paused );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public bool Depressed( Button button )
        {
            // True in exactly the same case as Pushed: previous false, current true and not
            // paused.
            return ( !m_buttonStatePrevious[ (int)( button ) ] &&
                m_buttonStatePrevious[ (int)( button ) ] != m_buttonState[ (int)( button ) ] &&
                Paused == false );
        }

        //--------------------------------------------------------------------------
        public bool KeyDown( Keys key )
        {
            return KeyState.IsKeyDown( key );
        }

        //--------------------------------------------------------------------------
        public bool UseDirectional( Button button, float timeBetweenUses )
        {
            // Buttons other than the four pad directions leave vec at zero; up maps to +Y, as on
            // the stick.
            Vector2 vec = new Vector2();
            switch( button )
            {
                case Button.PadD: vec = new Vector2( 0.0f, -1.0f ); break;
                case Button.PadU: vec = new Vector2( 0.0f, +1.0f ); break;
                case Button.PadR: vec = new Vector2( +1.0f, 0.0f ); break;
                case Button.PadL: vec = new Vector2( -1.0f, 0.0f ); break;
            }
            // The d-pad has its own use timer, but all four stick directions share the AnalogL
            // timer, so turning the stick from up to right without leaving the dead zone waits out
            // the previous repeat delay.
            return ( UseButton( button, timeBetweenUses ) || UseAnalogDir( Button.AnalogL, vec, timeBetweenUses ) );
        }

        //--------------------------------------------------------------------------
        public bool DirectionalPressed( Button button )
        {
            Vector2 vec = new Vector2();
            switch( button )
            {
                case Button.PadD: vec = new Vector2( 0.0f, -1.0f ); break;
                case Button.PadU: vec = new Vector2( 0.0f, +1.0f ); break;
                case Button.PadR: vec = new Vector2( +1.0f, 0.0f ); break;
                case Button.PadL: vec = new Vector2( -1.0f, 0.0f ); break;
            }
            // Checks held state without consuming a use; the stick counts when within about 37
            // degrees of the direction.
            return ( Held( button ) || AnalogDirHeld( Button.AnalogL, vec ) );
        }

        //--------------------------------------------------------------------------
        public bool UseButton( Button button, float timeBetweenUses )
        {
            return UseButton( button, timeBetweenUses, false );
        }

        //--------------------------------------------------------------------------
        public bool UseButtonClick( Button button, float timeBetweenUses, bool alwaysWait )
        {
            // Only a frame where the button was up last frame can qualify, so holding the button
            // never repeats through this method.
            if( m_buttonStatePrevious[ (int)( button ) ] == false )
            {
                return UseButton( button, timeBetweenUses, alwaysWait );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public bool UseButton( Button button, float timeBetweenUses, bool alwaysWait )
        {
            if( Paused )
            {
                return false;
            }
            // The required wait is the larger of this call's delay and the delay stored by the
            // last successful use, e.g. a use with 2.0 followed by calls with 0.2 still waits 2
            // seconds while the button stays down.
            float useTime = timeBetweenUses;
            if( m_buttonLastUseWait[ (int)( button ) ] > useTime )
            {
                useTime = m_buttonLastUseWait[ (int)( button ) ];
            }
            bool okToHit = useTime <= m_buttonLastUse[ (int)( button ) ];
            bool okToHitSinceAlwaysWait = true;
            if( alwaysWait )
            {
                // With alwaysWait, a fresh press also needs at least one PropagateNextStates tick
                // since the last use (or a zero wait), which stops a second use in the same frame.
                okToHitSinceAlwaysWait = ( useTime == 0.0f );
            }
            bool wasReleased = m_buttonStatePrevious[ (int)( button ) ] == false;
            bool thisPressed = m_buttonState[ (int)( button ) ];
            // m_buttonLastUse is zero only between a successful use and the next
            // PropagateNextStates tick with a positive frame time.
            bool okToHitSincePrevPress = ( m_buttonLastUse[ (int)( button ) ] > 0.0f );
            // Fires when the button is down and either the wait has passed (repeat while held) or
            // it is a fresh press passing the checks above; e.g. UseButton(A, 0.5) held at 60 fps
            // fires on the press and then about every half second.
            bool use = ( thisPressed &&
                        ( okToHit ||
                            ( wasReleased && ( okToHitSincePrevPress || okToHitSinceAlwaysWait ) )
                        )
                    );
            if( use )
            {
                // Restarting the timer and storing this call's delay is what spaces out the
                // repeats.
                m_buttonLastUse[ (int)( button ) ] = 0.0f;
                m_buttonLastUseWait[ (int)( button ) ] = timeBetweenUses;
                return true;
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public float TimeHeld( Button button )
        {
            // Zero on the first frame down and for any button not held.
            return m_buttonHeldTime[ (int)( button ) ];
        }

        //--------------------------------------------------------------------------
        public Vector2 AnalogL
        {
            get { return m_analogStickL; }
        }

        //--------------------------------------------------------------------------
        public Vector2 AnalogDeltaL
        {
            get { return m_analogStickDeltaL; }
        }

        //--------------------------------------------------------------------------
        public Vector2 AnalogR
        {
            get { return m_analogStickR; }
        }

        //--------------------------------------------------------------------------
        public Vector2 AnalogDeltaR
        {
            get { return m_analogStickDeltaR; }
        }

        //--------------------------------------------------------------------------
        public bool AnalogDirHeld( Button stick, Vector2 vec )
        {
            bool result = false;
            if( Paused == false )
            {
                // Both vectors are reduced to directions, so stick magnitude beyond the dead zone
                // applied in Update does not matter.
                MathUtil.Normalize( ref vec );
                var analog = ( ( stick == Button.AnalogL ) ? m_analogStickL : m_analogStickR );
                MathUtil.Normalize( ref analog );
                float dot;
                Vector2.Dot( ref vec, ref analog, out dot );
                // A dot product above 0.8 means an angle under about 36.9 degrees, so a diagonal
                // at 45 degrees matches neither neighbouring direction.
                result = ( dot > 0.8f );
            }
            return result;
        }

        //--------------------------------------------------------------------------
        public bool UseAnalogDir( Button stick, Vector2 vec, float time )
        {
            // The direction test comes first and short-circuits, so the stick's use timer is
            // consumed only when the direction matches.
            return ( AnalogDirHeld( stick, vec ) && UseButton( stick, time ) );
        }

        //--------------------------------------------------------------------------
        public float TriggerL
        {
            get { return m_triggerL; }
        }

        //--------------------------------------------------------------------------
        public float TriggerDeltaL
        {
            get { return m_triggerDeltaL; }
        }

        //--------------------------------------------------------------------------
        public float TriggerR
        {
            get { return m_triggerR; }
        }

        //--------------------------------------------------------------------------
        public float TriggerDeltaR
        {
            get { return m_triggerDeltaR; }
        }

        //--------------------------------------------------------------------------
        public Vector2 MouseAnalog
        {
            // Assigned only in locked-cursor mode; after switching to CursorMovementFree it keeps
            // its last value.
            get { return m_mouseAnalog; }
        }

        //--------------------------------------------------------------------------
        public Vector2 MouseAnalogL
        {
            get
            {
                Vector2 result;
                MathUtil.MaxMagnitude( ref m_mouseAnalog, ref m_analogStickL, out result );
                return result;
            }
        }

        //--------------------------------------------------------------------------
        public Vector2 MouseAnalogR
        {
            get
            {
                Vector2 result;
                MathUtil.MaxMagnitude( ref m_mouseAnalog, ref m_analogStickR, out result );
                return result;
            }
        }

        //--------------------------------------------------------------------------
        public bool ClickedInArea( Vector2 start, Vector2 area )
        {
            // Fires on the release frame rather than the press, and only while the mouse is awake;
            // coordinates are window fractions, and the box edges themselves are excluded.
            if( SleepyMouse == false && Released( Button.MouseLB ) )
            {
                var coord = MouseCoordinates - start;
                return ( coord.X > 0.0f && coord.Y > 0.0f && coord.X < area.X && coord.Y < area.Y );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public bool ClickedInArea( Vector2 offset, Vector2 origin, Vector2 area )
        {
            // origin is a fraction of area: (0, 0) treats offset as the top-left corner and (1, 1)
            // as the bottom-right, e.g. offset (0.5, 0.5) with origin (0.5, 0.5) and area (0.2,
            // 0.1) tests x from 0.4 to 0.6 and y from 0.45 to 0.55.
            offset.X -= origin.X * area.X;
            offset.Y -= origin.Y * area.Y;
            return ClickedInArea( offset, area );
        }

        //--------------------------------------------------------------------------
        public bool ClickedInArea( Vector2 offset, bool centered, Vector2 area )
        {
            // The centered flag's value is not read; this overload always centers the area on
            // offset.
            offset.X -= 0.5f * area.X;
            offset.Y -= 0.5f * area.Y;
            return ClickedInArea( offset, area );
        }

        //--------------------------------------------------------------------------
        public bool HoverInArea( Vector2 offset, bool centered, Vector2 area )
        {
            // As with ClickedInArea, the centered flag is ignored and the area is always centered
            // on offset.
            offset.X -= 0.5f * area.X;
            offset.Y -= 0.5f * area.Y;
            return HoverInArea( offset, area );
        }

        //--------------------------------------------------------------------------
        public bool HoverInArea( Vector2 offset, Vector2 origin, Vector2 area )
        {
            offset.X -= origin.X * area.X;
            offset.Y -= origin.Y * area.Y;
            return HoverInArea( offset, area );
        }

        //--------------------------------------------------------------------------
        public bool HoverInArea( Vector2 start, Vector2 area )
        {
            var coord = MouseCoordinates - start;
            // Same box test as ClickedInArea, but no button is required.
            return ( SleepyMouse == false && ( coord.X > 0.0f && coord.Y > 0.0f && coord.X < area.X && coord.Y < area.Y ) );
        }

        //--------------------------------------------------------------------------
        public bool HoverInArea( Vector2 start, Vector2 area, out Vector2 percent )
        {
            percent = new Vector2();
            // percent is filled even when the mouse is asleep or outside; values between 0 and 1
            // mean inside, e.g. 0.25 is a quarter of the way across.
            percent.X = ( MouseCoordinates.X - start.X ) / area.X;
            percent.Y = ( MouseCoordinates.Y - start.Y ) / area.Y;
            return ( SleepyMouse == false && ( percent.X > 0.0f && percent.X < 1.0f && percent.Y > 0.0f && percent.Y < 1.0f ) );
        }

        //--------------------------------------------------------------------------
        public bool HeldInArea( Vector2 offset, Vector2 origin, Vector2 area, out Vector2 percent )
        {
            offset.X -= origin.X * area.X;
            offset.Y -= origin.Y * area.Y;
            return HeldInArea( offset, area, out percent );
        }

        //--------------------------------------------------------------------------
        public bool HeldInArea( Vector2 start, Vector2 area, out Vector2 percent )
        {
            // percent stays zero unless the mouse is awake and the left button is held.
            percent = new Vector2();
            if( SleepyMouse == false && Held( Button.MouseLB ) )
            {
                percent.X = ( MouseCoordinates.X - start.X ) / area.X;
                percent.Y = ( MouseCoordinates.Y - start.Y ) / area.Y;
                return ( percent.X > 0.0f && percent.X < 1.0f && percent.Y > 0.0f && percent.Y < 1.0f );
            }
            return false;
        }

        //--------------------------------------------------------------------------
        public Vector2 DraggedDir()
        {
            Vector2 delta = new Vector2();
            // Must be called on the frame a mouse button is pushed for the start point to be
            // recorded; otherwise the delta is measured from an older point.
            if( Held( Button.MouseLB ) || Held( Button.MouseRB ) || Held( Button.MouseMB ) )
            {
                if( Pushed( Button.MouseLB ) || Pushed( Button.MouseMB ) || Pushed( Button.MouseRB ) )
                {
                    MouseCoordinatesClicked = MouseCoordinates;
                }
                // Offset in window fractions from where the press started; zero whenever no mouse
                // button is held.
                delta.X = ( MouseCoordinates.X - MouseCoordinatesClicked.X );
                delta.Y = ( MouseCoordinates.Y - MouseCoordinatesClicked.Y );
            }
            return delta;
        }

        private PlayerIndex             m_masterController;
        private bool                    m_connected;

        /// <summary>
        /// Pending state built during Update; it becomes m_buttonState in PropagateNextStates.
        /// </summary>
        private bool[]                  m_buttonNextState;
        private bool[]                  m_buttonState;
        private bool[]                  m_buttonStatePrevious;
        /// <summary>
        /// Seconds since each button's last push; reset on the push frame.
        /// </summary>
        private float[]                 m_buttonLastPress;
        /// <summary>
        /// Seconds since UseButton last returned true for the button.
        /// </summary>
        private float[]                 m_buttonLastUse;
        /// <summary>
        /// Delay requested by the last successful use; it sets the minimum wait for the next
        /// repeat.
        /// </summary>
        private float[]                 m_buttonLastUseWait;
        private float[]                 m_buttonHeldTime;

        /// <summary>
        /// Public, so they can be set directly; Paused needs both the flag and a positive time.
        /// </summary>
        public bool                     m_pause;
        public float                    m_pauseTime;

        private Vector2                 m_analogStickL;
        private Vector2                 m_analogStickR;
        private Vector2                 m_analogStickDeltaL;
        private Vector2                 m_analogStickDeltaR;

        private float                   m_triggerL;
        private float                   m_triggerR;
        private float                   m_triggerDeltaL;
        private float                   m_triggerDeltaR;

        /// <summary>
        /// Snapshot from the last Update that read the keyboard.
        /// </summary>
        public KeyboardState            KeyState;

        private Vector2                 m_lastMousePos;
        /// <summary>
        /// Smoothed mouse-look vector, each axis within -1..1.
        /// </summary>
        private Vector2                 m_mouseAnalog;
        private int                     m_lastMouseWheelValue;
        /// <summary>
        /// Seconds since the mouse last moved, or last woke from a click or scroll while asleep.
        /// </summary>
        private float                   m_lastMousemoveTime;

        public bool                     SleepyMouse;
        /// <summary>
        /// False means locked relative mode: the cursor is hidden and recentered every frame.
        /// </summary>
        public bool                     CursorMovementFree;

        public Vector2                  MouseCoordinates;
        /// <summary>
        /// Cursor position when a mouse button was last pushed during a DraggedDir call.
        /// </summary>
        public Vector2                  MouseCoordinatesClicked;

        private float                   m_sensitivty;

        private List<Vibration>         m_vibrations;
        /// <summary>
        /// When false, the motors are driven at zero, but queued entries still expire.
        /// </summary>
        public bool                     VibrateActive;
    }
}
