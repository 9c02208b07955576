/*
 * Caches polytrail types by name, loading each PolytrailData through its own ContentManager and
 * building a PolytrailType from it. The "plt_def" type is loaded at construction, and Get returns
 * it for names that are not loaded, except for handles matching m_nullType, which get null. Unload
 * never drops the default, so Reload of the default name leaves the cached one in place.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    public class PolytrailManager
    {
        private ContentManager m_contentMaster;
        private ContentDictionary<PolytrailType> m_data;
        /// <summary>
        /// Fallback returned by Get; it is loaded first in the constructor and kept by Unload.
        /// </summary>
        private Handle<PolytrailType> m_default;
        /// <summary>
        /// A handle whose ID matches this one means no trail: Get returns null for it instead of
        /// the default.
        /// </summary>
        private Handle<PolytrailType> m_nullType;

        public PolytrailManager(ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<PolytrailType>();
            m_default = Load("plt_def");
            m_nullType = new Handle<PolytrailType>("");
        }

        public bool IsLoaded(Handle<PolytrailType> handle)
        {
            return m_data.Contains(handle);
        }

        public PolytrailType Get(Handle<PolytrailType> handle)
        {
            PolytrailType data = null;
            if (m_data.Contains(handle))
            {
                data = m_data.Get(handle);
            }
            else if(handle.ID != m_nullType.ID)
            {
                data = m_data.Get(m_default);
            }
            return data;
        }

        /// <summary>
        /// Returns the handle even when every attempt failed. numTries advances only in the catch,
        /// so a success breaks out at once, while 10 failures cost about 10 seconds of sleeping.
        /// The sub-manager passes to m_data on success and is disposed otherwise.
        /// </summary>
        public Handle<PolytrailType> Load(string name)
        {
            Handle<PolytrailType> handle = new Handle<PolytrailType>(name);

            if (!m_data.Contains(handle))
            {
                ContentManager subManager = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                int numTries;
                PolytrailData trailData;
                PolytrailType trailType;
                for (numTries = 0; numTries < 10; )
                {
                    try
                    {
                        trailData = subManager.Load<PolytrailData>(name);
                        trailType = new PolytrailType(ref trailData);
                        m_data.Add(handle, name, trailType, subManager);
                    }
                    catch
                    {
                        numTries++;
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    break;
                }
                if (!m_data.Contains(handle))
                {
                    subManager.Dispose();
                }
            }
            return handle;
        }

        public Handle<PolytrailType> Reload(string name)
        {
            Unload(name);
            return Load(name);
        }

        public void Unload(string name)
        {
            Handle<PolytrailType> handle = new Handle<PolytrailType>(name);

            if (m_data.Contains(handle) && (!m_default.Equals(handle)))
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
