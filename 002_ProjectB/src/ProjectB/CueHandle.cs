/*
 * A small value-type handle to a CueData that copies the record's Generation when created and
 * returns the data only while the two still match, so a handle to a reset record yields null.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
    public struct CueHandle
    {
        private CueData m_cue;
        int Generation;

        public CueHandle(CueData data)
        { 
            m_cue = data;
            if (data != null)
            {
                Generation = data.Generation;
            }
            else
            {
                Generation = 0;
            }
        }

        public CueData Cue
        {
            get 
            {
                CueData cue = null;
                if (m_cue != null)
                {
                    // A handle taken at generation 2 keeps working until a Recue or Reset moves
                    // the record to 3.
                    if (m_cue.Generation == Generation)
                    {
                        cue = m_cue;
                    }
                    else
                    {
                        // Dropping the stale reference makes later reads return null without
                        // comparing again.
                        m_cue = null;
                    }
                }
                return cue; 
            }
        }
    }
}
