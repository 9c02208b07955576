/*
 * Loads models by name and hands them out by handle. Each model gets its own ContentManager, so
 * one model can be unloaded without touching the others. The model "mdl_def" is loaded first and
 * is returned for any handle that is not loaded. An unload by name never removes it.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class ModelManager
    {
        private ContentManager m_contentMaster;
        private ContentDictionary<Model> m_data;
        private Handle<Model> m_default;

        public ModelManager(ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<Model>();

            m_default = Load("mdl_def");
        }

        public Model Get(Handle<Model> handle)
        {
            if (m_data.Contains(handle))
            {
                return m_data.Get(handle);
            }
            return m_data.Get(m_default);
        }

        public Handle<Model> Load(string name)
        {
            Handle<Model> handle = new Handle<Model>(name);
            if (!m_data.Contains(handle))
            {
                ContentManager subManager = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                // There are up to ten attempts, with a one second sleep after each exception. A
                // name that never loads therefore blocks the caller for about ten seconds, after
                // which its sub manager is disposed. The handle is still returned and resolves to
                // the default model.
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    try
                    {
                        Model data = subManager.Load<Model>(name);
                        m_data.Add(handle, name, data, subManager);
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                if (!m_data.Contains(handle))
                {
                    subManager.Dispose();
                }
            }
            return handle;
        }

        public Handle<Model> Reload(string name)
        {
            Unload(name);
            return Load(name);
        }

        public void Unload(string name)
        {
            Handle<Model> handle = new Handle<Model>(name);
            // Only this unload by name spares the default. Unload() without arguments releases it
            // too.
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
