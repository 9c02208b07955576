/*
 * Plays XACT sound cues from a fixed pool of 40 CueData slots; a slot is free while its Cue is
 * null. The PlaySound overloads resolve names to string handles and end in the core PlaySound.
 * That call starts nothing when a unique request finds the sound already playing, and otherwise
 * fills the first free slot, optionally as a 3D sound tied to a Spatial or a fixed position.
 * Update must run each frame to drive the engine, replay repeating cues and free finished ones.
 * UpdatePositional moves the listener to the camera, tracks emitters and advances the fade-outs
 * that Update completes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace ProjectB
{
    public class SoundManager
    {
        /// <summary>
        /// Pool size; the slots are created once in the constructor and reused, so at most 40 cues
        /// play at the same time.
        /// </summary>
        const int CueMax = 40; 

        public AudioEngine AudioEngine;
        public SoundBank SoundBank;
        public WaveBank WaveBank;
        public AudioListener Listener;
        /// <summary>
        /// Slot pool that always holds CueMax entries; a slot's index is how FindCue, AllocateCue
        /// and Recue refer to it.
        /// </summary>
        public List<CueData> CueList;

        private StringManager m_strings;
        /// <summary>
        /// Clamped values last applied by the volume setters.
        /// </summary>
        private float m_volumeEffects;
        private float m_volumeMusic;

        public SoundManager(StringManager strings)
        {
            m_strings = strings;
            // The engine has to exist before the banks and before the volume setters below, which
            // look up its categories.
            AudioEngine = new AudioEngine("Content\\snd_project.xgs");
            SoundBank =  new SoundBank(AudioEngine, "Content\\snd_soundbank.xsb");
            WaveBank =  new WaveBank(AudioEngine, "Content\\snd_wavebank.xwb");
            Listener = new AudioListener();
            CueList = new List<CueData>(CueMax);

            for (int i = 0; i < CueMax; i++)
            {
                CueList.Add(new CueData());
            }

            // Assigning through the properties clamps the starting volumes and applies them to the
            // "Default" and "Music" categories.
            VolumeEffects = 1.0f;
            VolumeMusic = 0.5f;
        }

        public float VolumeEffects
        {
            get
            {
                return m_volumeEffects;
            }
            set
            {
                // Clamps to the range 0 to 1 before applying, so 1.5 is stored as 1.0 and -0.2 as
                // 0.0. AudioEngine.Update makes the new category volume take effect, and the
                // getter returns the clamped value.
                AudioCategory category = AudioEngine.GetCategory("Default");
                float volume = value;
                if (volume > 1.0f)
                {
                    volume = 1.0f;
                }
                else if (volume < 0.0f)
                {
                    volume = 0.0f;
                }
                category.SetVolume(volume);

                AudioEngine.Update();

                m_volumeEffects = volume;
            }
        }

        public float VolumeMusic
        {
            get
            {
                return m_volumeMusic;
            }
            set
            {
                // Same clamping as VolumeEffects, applied to the "Music" category.
                AudioCategory category = AudioEngine.GetCategory("Music");
                float volume = value;
                if (volume > 1.0f)
                {
                    volume = 1.0f;
                }
                else if (volume < 0.0f)
                {
                    volume = 0.0f;
                }
                category.SetVolume(volume);

                AudioEngine.Update();

                m_volumeMusic = volume;
            }
        }

        /// <summary>
        /// A newly started cue stops the one held by cueHandle and takes its place. When unique is
        /// true and the sound already plays, the core call returns null and cueHandle stays
        /// unchanged. spatial must be non-null because its Position is read here.
        /// </summary>
        public void PlaySound(string name, int repeat, bool unique, Spatial spatial, ref CueHandle cueHandle)
        {
            Handle<string> handle = m_strings.Add(name);
            CueData cue = PlaySound(handle, repeat, unique, true, spatial, spatial.Position);
            if (cue != null && cue != cueHandle.Cue)
            {
                CueHandle newcue = new CueHandle(cue);
                if (cueHandle.Cue != null)
                {
                    StopSound(cueHandle.Cue);
                }
                cueHandle = newcue;
            }
        }

        /// <summary>
        /// Non-3D form of the handle-tracking overload; cueHandle is replaced only when a new slot
        /// was started.
        /// </summary>
        public void PlaySound(Handle<string> handle, int repeat, bool unique, ref CueHandle cueHandle)
        {
            CueData cue = PlaySound(handle, repeat, unique, false, null, new Vector3());
            CueHandle newcue = new CueHandle(cue);
            if (newcue.Cue != null && newcue.Cue != cueHandle.Cue)
            {
                if (cueHandle.Cue != null)
                {
                    StopSound(cueHandle.Cue);
                }
                cueHandle = newcue;
            }
        }

        /// <summary>
        /// spatial must be non-null, as its Position is read here.
        /// </summary>
        public void PlaySound(string name, int repeat, bool unique, Spatial spatial)
        {
            Handle<string> handle = m_strings.Add(name);
            PlaySound(handle, repeat, unique, true, spatial, spatial.Position);
        }

        /// <summary>
        /// 3D at a fixed position; the sound does not follow any object.
        /// </summary>
        public void PlaySound(string name, int repeat, bool unique, Vector3 position)
        {
            Handle<string> handle = m_strings.Add(name);
            PlaySound(handle, repeat, unique, true, null, position);
        }

        public void PlaySound(string name, int repeat, bool unique)
        {
            Handle<string> handle = m_strings.Add(name);
            PlaySound(handle, repeat, unique, false, null, new Vector3());
        }

        /// <summary>
        /// Not unique, so each call can take another slot.
        /// </summary>
        public void PlaySound(string name, int repeat)
        {
            Handle<string> handle = m_strings.Add(name);
            PlaySound(handle, repeat, false, false, null, new Vector3());
        }

        /// <summary>
        /// Plays once (repeat 0) and is unique, so a call made while the sound plays starts nothing
        /// new.
        /// </summary>
        public void PlaySound(string name)
        {
            Handle<string> handle = m_strings.Add(name);
            PlaySound(handle, 0, true, false, null, new Vector3());
        }

        public void PlaySound(Handle<string> handle, int repeat, bool unique, Spatial spatial, ref CueHandle cueHandle)
        {
            CueData cue = PlaySound(handle, repeat, unique, true, spatial, spatial.Position);
            CueHandle newcue = new CueHandle(cue);
            if (newcue.Cue != null && newcue.Cue != cueHandle.Cue)
            {
                if (cueHandle.Cue != null)
                {
                    StopSound(cueHandle.Cue);
                }
                cueHandle = newcue;
            }
        }

        public void PlaySound(Handle<string> handle, int repeat, bool unique, Spatial spatial)
        {
            PlaySound(handle, repeat, unique, true, spatial, spatial.Position);
        }

        public void PlaySound(Handle<string> handle, int repeat, bool unique, Vector3 position)
        {
            PlaySound(handle, repeat, unique, true, null, position);
        }

        public void PlaySound(Handle<string> handle, int repeat, bool unique)
        {
            PlaySound(handle, repeat, unique, false, null, new Vector3());
        }

        /// <summary>
        /// Returns the slot it started, or null when a unique request found the sound playing, the
        /// pool is full or the cue could not be created. A 3D emitter starts at spatial.Position
        /// when spatial is given and at position otherwise. LastPosition is set too, so
        /// UpdatePositional's first velocity step has a starting point.
        /// </summary>
        public CueData PlaySound(Handle<string> handle, int repeat, bool unique, bool use3D, Spatial spatial, Vector3 position)
        {
            //try getting a free cue and recueing it.
            int index = 0;
            bool found = false;
            if (unique)
            {
                //See if it already exist
                index = FindCue(handle);
                found = index >= 0;
            }

            if (!found)
            {
                //Didn't already exist.
                //Now try to allocate a free spot
                index = AllocateCue(handle, repeat);
                if (index >= 0)
                {
                    if (use3D)
                    {
                        CueList[index].Sound3D = true;
                        CueList[index].Spatial = spatial;
                        if (spatial != null)
                        {
                            CueList[index].Emitter.Position = spatial.Position;
                            CueList[index].LastPosition = spatial.Position;
                        }
                        else
                        {
                            CueList[index].Emitter.Position = position;
                            CueList[index].LastPosition = position;
                        }

                        // The 3D settings are applied before Play so the cue starts from the
                        // emitter's position.
                        CueList[index].Cue.Apply3D(Listener, CueList[index].Emitter);
                    }
                    CueList[index].Cue.Play();
                    return CueList[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Stops every occupied slot playing this sound, not just the first.
        /// </summary>
        public void StopSound(Handle<string> handle)
        {
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null && CueList[i].NameID == handle.ID)
                {
                    StopSound(CueList[i]);
                }
            }
        }

        /// <summary>
        /// Stops at once as authored and frees the slot through Reset.
        /// </summary>
        public void StopSound(CueData cue)
        {
            if (cue != null)
            {
                cue.Cue.Stop(AudioStopOptions.AsAuthored);
                cue.Reset();
            }
        }

        /// <summary>
        /// Only sets the fade rate: UpdatePositional raises Fade by FadeRate times frame time, and
        /// Update stops the cue once Fade exceeds 1. Example: fadeOutTime 2 gives a rate of 0.5 per
        /// second, so the cue stops after a little over 2 seconds of frame time.
        /// </summary>
        public void StopSound(CueData cue, float fadeOutTime)
        {
            if (cue != null)
            {
                cue.FadeRate = (1.0f / fadeOutTime);
            }
        }

        /// <summary>
        /// Matches both the sound and the Spatial it was started with (compared with ==), so other
        /// emitters playing the same sound go on.
        /// </summary>
        public void StopSound(Handle<string> handle, Spatial spatial)
        {
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null && CueList[i].NameID == handle.ID && CueList[i].Spatial == spatial)
                {
                    StopSound(CueList[i]);
                }
            }
        }

        /// <summary>
        /// Fading form of the method above, with the same matching.
        /// </summary>
        public void StopSound(Handle<string> handle, Spatial spatial, float fadeOutTime)
        {
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null && CueList[i].NameID == handle.ID && CueList[i].Spatial == spatial)
                {
                    CueList[i].FadeRate = (1.0f / fadeOutTime);
                }
            }
        }

        public void StopAll()
        {
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null)
                {
                    CueList[i].Cue.Stop(AudioStopOptions.AsAuthored);
                    CueList[i].Reset();
                }
            }
        }

        /// <summary>
        /// newVelocityWeight blends velocities over frames: at a 1/60 s frame it is about 0.167, so
        /// each update keeps about 83% of the previous velocity. invFrameTime adds 0.001 so a zero
        /// frame time cannot divide by zero; at 1/60 s it is about 56.6.
        /// </summary>
        public void UpdatePositional(RunTime runTime, Camera camera)
        {
            float timeSlice = runTime.FrameTime;
            float newVelocityWeight = timeSlice * 10.0f;
            float oldVelocityWeight = 1.0f - newVelocityWeight;
            float invFrameTime = 1.0f / (timeSlice + 0.001f);

            // campos stays at the origin when there is no camera, and the fade offsets below are
            // measured from there.
            Vector3 campos = Vector3.Zero;

            if (camera != null)
            {
                // Listener velocity is its displacement since the last update, scaled to per
                // second before blending; it must be read before Listener.Position is overwritten.
                Vector3 veloDelta = camera.Position - Listener.Position;
                veloDelta *= invFrameTime;
                Listener.Position = camera.Position;
                campos = camera.Position;
                Listener.Forward = camera.Direction;
                // Up is always +Z, so the listener treats Z as up.
                Listener.Up = Vector3.UnitZ;
                Listener.Velocity = (veloDelta * newVelocityWeight) + Listener.Velocity * oldVelocityWeight;
            }

            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null)
                {
                    // Cues tied to a Spatial follow it every frame.
                    if (CueList[i].Spatial != null)
                    {
                        Vector3 position = CueList[i].Spatial.Position;
                        Vector3 toSource = position - campos;
                        MathUtil.Normalize(ref toSource);
                        // Fading works by distance: the emitter is pushed 500 units away from the
                        // listener, along the listener-to-source direction, per unit of Fade.
                        // Example: Fade 0.5 places it 250 units beyond the source.
                        float fadeDistance = CueList[i].Fade * 500.0f;
                        Vector3 fadeDelta = new Vector3();
                        fadeDelta.X = toSource.X * fadeDistance;
                        fadeDelta.Y = toSource.Y * fadeDistance;
                        fadeDelta.Z = toSource.Z * fadeDistance;

                        float velocityScale = CueList[i].VelScale;
                        Vector3 lastPositionDelta = position - CueList[i].LastPosition;
                        
                        // f turns per-frame displacement into per-second velocity and applies the
                        // blend weight in one factor; the VelScale term adds a component along the
                        // listener-to-source direction.
                        float f = newVelocityWeight * invFrameTime;

                        lastPositionDelta.X = (lastPositionDelta.X + (toSource.X * velocityScale)) * f;
                        lastPositionDelta.Y = (lastPositionDelta.Y + (toSource.Y * velocityScale)) * f;
                        lastPositionDelta.Z = (lastPositionDelta.Z + (toSource.Z * velocityScale)) * f;

                        CueList[i].Emitter.Velocity = lastPositionDelta + (CueList[i].Emitter.Velocity * oldVelocityWeight);
                        CueList[i].Emitter.Position = position + fadeDelta;
                        CueList[i].Cue.Apply3D(Listener, CueList[i].Emitter);
                        // Stored so the next frame can measure the displacement.
                        CueList[i].LastPosition = position;
                    }
                    else if (CueList[i].Sound3D)
                    {
                        // 3D cues without a Spatial stay at LastPosition, pushed outward only by
                        // the fade offset.
                        Vector3 lastPosition = CueList[i].LastPosition;
                        Vector3 posdelta = lastPosition - campos;
                        MathUtil.Normalize(ref posdelta);
                        float fadeDistance = CueList[i].Fade * 500.0f;
                        posdelta.X = posdelta.X * fadeDistance;
                        posdelta.Y = posdelta.Y * fadeDistance;
                        posdelta.Z = posdelta.Z * fadeDistance;
                        CueList[i].Emitter.Position = lastPosition + posdelta;
                        CueList[i].Cue.Apply3D(Listener, CueList[i].Emitter);
                    }
                    // Advances for every occupied slot, 3D or not; while FadeRate is 0, Fade does
                    // not change.
                    CueList[i].Fade = CueList[i].Fade + (CueList[i].FadeRate * timeSlice);
                }
            }
        }

        /// <summary>
        /// Call every frame after the engine update. For each occupied slot it replays a stopped
        /// cue that has repeats left, frees a stopped cue that has none, or stops a playing cue
        /// whose Fade has passed 1.
        /// </summary>
        public void Update()
        {
            AudioEngine.Update();
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null)
                {
                    if (CueList[i].Cue.IsStopped)
                    {
                        if (CueList[i].Repeat > 0)
                        {
                            // Recue fetches a fresh Cue with one repeat fewer. Example: repeat 2
                            // plays the sound three times in all before the slot is freed.
                            if (Recue(i, CueList[i].Repeat - 1))
                            {
                                CueList[i].Cue.Play();
                            }
                        }
                        else
                        {
                            CueList[i].Reset();
                        }
                    }
                    else if (CueList[i].Fade > 1.0f)
                    {
                        StopSound(CueList[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first occupied slot playing this sound, or -1.
        /// </summary>
        public int FindCue(Handle<string> soundHandle)
        {
            int index = -1;
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue != null && CueList[i].NameID == soundHandle.ID)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Uses the first free slot only: if creating the cue there fails, the search stops and -1
        /// is returned rather than trying later free slots.
        /// </summary>
        public int AllocateCue(Handle<string> soundHandle, int repeat)
        {
            int index = -1;
            for (int i = 0; i < CueMax; i++)
            {
                if (CueList[i].Cue == null)
                {
                    if (!CreateCue(i, soundHandle, repeat))
                    {
                        break;
                    }
                    index = i;                      
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Resolves the string handle to the cue name and fills the slot on success; any exception
        /// from the lookup or from SoundBank.GetCue yields false.
        /// </summary>
        public bool CreateCue(int index, Handle<string> soundHandle, int repeat)
        {
            string name = m_strings.Get(soundHandle);
            try
            {
                Cue cue = SoundBank.GetCue(name);
                if (cue != null)
                {
                    CueList[index].Reset(cue, soundHandle.ID, repeat);
                }
                return (cue != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An XACT cue cannot be played again once stopped, so a new Cue is fetched by the slot's
        /// stored name. 3D slots get the emitter applied again before the caller plays the cue. Any
        /// exception yields false.
        /// </summary>
        public bool Recue(int index, int repeat)
        {
            try
            {
                string name = m_strings.Get(new Handle<string>(CueList[index].NameID));
                Cue cue = SoundBank.GetCue(name);
                if (cue != null)
                {
                    CueList[index].Recue(cue, repeat);
                    if (CueList[index].Sound3D)
                    {
                        cue.Apply3D(Listener, CueList[index].Emitter);
                    }
                }
                return (cue != null);
            }
            catch
            {
                return false;
            }
        }
    }
}
