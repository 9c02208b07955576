/*
 * Per-cue playback state for an XNA sound cue: the Cue, its AudioEmitter, last position, repeat
 * count and fade values. Recue and both Reset overloads raise Generation, so CueHandle values
 * taken before the call stop resolving to this record.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
    public class CueData
    {
        public Cue Cue;
        public AudioEmitter Emitter;
        public Vector3 LastPosition;
        public bool Sound3D;
        /// <summary>
        /// Weak, so this record alone does not keep the Spatial alive; once it is collected, the
        /// Spatial getter returns null.
        /// </summary>
        private WeakReference m_spatial;
        public uint NameID;
        public int Repeat;
        /// <summary>
        /// Starts at 1 and rises on each Recue or Reset; CueHandle compares its own copy against
        /// this value.
        /// </summary>
        public int Generation;
        public float Fade;
        public float FadeRate;
        public float VelScale;

        public Spatial Spatial
        {
            get { return (Spatial)m_spatial.Target; }
            set { m_spatial.Target = value; }
        }

        public CueData()
        {
            Emitter = new AudioEmitter();
            LastPosition = new Vector3();
            m_spatial = new WeakReference(null);
            Generation = 1;
            Sound3D = false;
            Fade = 0.0f;
            FadeRate = 0.0f;
            VelScale = 0.0f;
        }

        /// <summary>
        /// Replaces only the cue and repeat count, keeping name, emitter, spatial and fade, but
        /// still invalidates older handles.
        /// </summary>
        public void Recue(Cue cue, int repeat)
        {
            Cue = cue;
            Repeat = repeat;
            Generation = Generation + 1;
        }

        public void Reset(Cue cue, uint id, int repeat)
        {
            Cue = cue;
            NameID = id;
            Repeat = repeat;
            LastPosition = new Vector3();
            // Clears the weak target and keeps the same WeakReference object.
            Spatial = null;
            Sound3D = false;
            Fade = 0.0f;
            FadeRate = 0.0f;
            VelScale = 0.0f;
            Generation = Generation + 1;
        }

        /// <summary>
        /// Returns the record to an empty state, for example Generation 3 becomes 4 so every handle
        /// taken at 3 now reads null.
        /// </summary>
        public void Reset()
        {
            Cue = null;
            NameID = 0;
            Repeat = 0;
            LastPosition = new Vector3();
            Spatial = null;
            Sound3D = false;
            Fade = 0.0f;
            FadeRate = 0.0f;
            VelScale = 0.0f;
            Generation = Generation + 1;
        }
    }
}
