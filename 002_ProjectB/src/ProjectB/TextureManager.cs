/*
 * Caches Texture2D objects by name, each read through its own ContentManager built from the root
 * manager's services and directory. The "tb_def" texture is loaded at construction, and Get
 * returns it for any handle that is not loaded, so callers get a texture instead of null. Unload
 * never removes the default, so Reload of that name keeps the existing copy.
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
    public class TextureManager
    {
        private ContentManager m_contentMaster;
        private ContentDictionary<Texture2D> m_data;
        private Handle<Texture2D> m_default;

        public TextureManager(ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<Texture2D>();

            m_default = Load("tb_def");
        }

        public bool IsLoaded(Handle<Texture2D> handle)
        {
            return m_data.Contains(handle);
        }

        public Texture2D Get(Handle<Texture2D> handle)
        {
            Texture2D data = null;
            if (m_data.Contains(handle))
            {
                data = m_data.Get(handle);
            }
            else
            {
                data = m_data.Get(m_default);
            }
            return data;
        }

        /// <summary>
        /// Returns the handle even if all attempts failed. numTries advances only in the catch, so
        /// a successful load breaks out at once, while 10 failures sleep about 10 seconds in total.
        /// After a failure the unused sub-manager is disposed.
        /// </summary>
        public Handle<Texture2D> Load(string name)
        {
            Handle<Texture2D> handle = new Handle<Texture2D>(name);

            if (!m_data.Contains(handle))
            {
                ContentManager subManager = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                int numTries;
                Texture2D data;
                for (numTries = 0; numTries < 10; )
                {
                    try
                    {
                        data = subManager.Load<Texture2D>(name);
                        m_data.Add(handle, name, data, subManager);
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

        public Handle<Texture2D> Reload(string name)
        {
            Unload(name);
            return Load(name);
        }

        public void Unload(string name)
        {
            Handle<Texture2D> handle = new Handle<Texture2D>(name);

            // Skipping the default keeps Get's fallback available for every later lookup.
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
