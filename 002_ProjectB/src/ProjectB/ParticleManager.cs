/*
 * Keeps particle types loaded on demand, with each asset behind its own ContentManager so it can
 * be released on its own. Load builds a handle from the asset name, reads the asset with retries
 * and registers it. Get resolves a handle and falls back to the default type loaded in the
 * constructor when the handle is missing. The default is exempt from single-name unloads, so that
 * fallback stays available.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Threading;

namespace ProjectB
{
    public class ParticleManager
    {
        private ContentManager m_contentMaster;

        private ContentDictionary<ParticleType> m_data;
        private Handle<ParticleType> m_default;
        /// <summary>
        /// Handle that Get compares against: a missing handle with this ID gets null instead of the
        /// default type.
        /// </summary>
        private Handle<ParticleType> m_nullType;

        public ParticleManager(ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<ParticleType>();

            // Loaded before any other type so Get has a fallback from the start.
            m_default = Load("prt_def");
            m_nullType = new Handle<ParticleType>("");
        }

        public bool IsLoaded(Handle<ParticleType> handle)
        {
            return m_data.Contains(handle);
        }

        public ParticleType Get(Handle<ParticleType> handle)
        {
            ParticleType data = null;

            if (m_data.Contains(handle))
            {
                data = m_data.Get(handle);
            }
            else if (handle.ID != m_nullType.ID)
            {
                data = m_data.Get(m_default);
            }

            return data;
        }

        public Handle<ParticleType> Load(string name)
        {
            Handle<ParticleType> handle = new Handle<ParticleType>(name);
            if (!m_data.Contains(handle))
            {
                // A ContentManager per asset, handed to the dictionary with the asset, lets one
                // asset be unloaded without touching others that share the root directory.
                ContentManager newMaster = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                ParticleData particleData;
                int numTries = 0;
                // Up to 10 attempts, with a one-second sleep after each failure, so a missing
                // asset blocks the caller for about ten seconds before the load gives up.
                while (numTries < 10)
                {
                    try
                    {
                        particleData = newMaster.Load<ParticleData>(name);

                        ParticleType particle = new ParticleType(ref particleData);
                        m_data.Add(handle, name, particle, newMaster);
                        break;
                    }
                    catch
                    {
                        numTries++;
                        Thread.Sleep(1000);
                        continue;
                    }
                }
                // When every attempt failed, the unused ContentManager is disposed. The handle is
                // still returned, and Get then resolves it to the default.
                if (!m_data.Contains(handle))
                {
                    newMaster.Dispose();
                }
            }
            return handle;
        }
        public Handle<ParticleType> Reload(string name)
        {
            Unload(name);
            return Load(name);
        }
        public void Unload(string name)
        {
            Handle<ParticleType> handle = new Handle<ParticleType>(name);
            if (m_data.Contains(handle) && !m_default.Equals(handle))
            {
                m_data.Unload(handle);
            }
        }
        public void Unload()
        {
            m_data.Unload();
        }
    }
}
