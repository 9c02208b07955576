using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
    /// <summary>
    /// Provides access to Materials (basically Effects + Textures).
    /// </summary>
    public class MaterialManager
    {
        #region Construction

        private ContentManager m_contentMaster;
        private ContentDictionary<Material> m_data;
        private Handle<Material> m_default;

        /// <summary>
        /// Initializes a new instance of the MaterialManager class.
        /// </summary>
        public MaterialManager(ContentManager contentManager)
        {
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<Material>();

            // The default is loaded at construction so Get always has a fallback. If it keeps
            // failing, construction blocks for about 10 s.
            m_default = Load("mat_def");
        }

        #endregion

        #region Public

        public bool IsLoaded(Handle<Material> handle)
        {
            return m_data.Contains(handle);
        }

        /// <summary>
        /// Retrieves the specified Material.
        /// If the material is not loaded, the default Material is returned instead.
        /// </summary>
        /// <param name="handle">The handle of the Material.</param>
        /// <returns>Returns the Material.</returns>
        public Material Get(Handle<Material> handle)
        {
            // Unknown or unloaded handles fall back to the default material rather than failing.
            Material mat = null;
            if (m_data.Contains(handle))
            {
                mat = m_data.Get(handle);
            }
            else
            {
                mat = m_data.Get(m_default);
            }

            return mat;
        }

        /// <summary>
        /// Loads a Material into the definition database.
        /// A failed load is retried up to 10 times, one second apart.
        /// The handle is returned whether or not the Material was loaded.
        /// </summary>
        /// <param name="name">The filename of the Material to load.</param>
        /// <returns>Returns the handle of the Material.</returns>
        public Handle<Material> Load(string name)
        {
            // Load, Unload and the lookups all rebuild the handle from the name, so the same name
            // must yield an equal handle every time.
            Handle<Material> handle = new Handle<Material>(name);

            if (!m_data.Contains(handle))
            {
                // Each material gets its own ContentManager, so one material can be unloaded
                // without affecting others' assets. It passes to m_data on Add.
                ContentManager content = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);

                MaterialData materialData;
                // Up to 10 attempts with a 1 s sleep after each failure, so a missing material
                // blocks the caller for about 10 s. Any exception, including one from Add, counts
                // as a failure.
                for(int i = 0; i < 10; ++i)
                    {
                        try
                        {
                            materialData = content.Load<MaterialData>(name);
                            Material mat = new Material(
                                new Handle<Effect>(materialData.Effect),
                                new Handle<Effect>(materialData.LODEffect),
                                new Handle<Texture2D>(materialData.Basemap),
                                new Handle<Texture2D>(materialData.Lightmap),
                                new Handle<Texture2D>(materialData.ShaderMap1),
                                new Handle<Texture2D>(materialData.ShaderMap2),
                                new Handle<Texture2D>(materialData.ShaderMap3),
                                new Handle<Texture2D>(materialData.ShaderMap4),
                                materialData.Diffuse.ToVector4(),
                                materialData.Shininess);
                            m_data.Add(handle, name, mat, content);
                        }
                        catch
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        // Reached only after a successful Add.
                        break;
                    }
                // A manager that was never stored has no other owner, so it is disposed here.
                if (!m_data.Contains(handle))
                {
                    content.Dispose();
                }
            }

            return handle;
        }

        /// <summary>
        /// Forces a reload of the specified Material, reverting it to its last saved state.
        /// </summary>
        /// <param name="name">The filename of the Material to reload.</param>
        public Handle<Material> Reload(string name)
        {
            // For the default material, Unload does nothing and Load finds it still stored. Reload
            // then returns the same handle without re-reading it.
            this.Unload(name);

            return this.Load(name);
        }

        /// <summary>
        /// Removes and unloads the specified Material.  The default Material can never be unloaded.
        /// </summary>
        /// <param name="name">The filename of the Material to unload.</param>
        public void Unload(string name)
        {
            Handle<Material> handle = new Handle<Material>(name);
            // The default stays loaded so Get's fallback keeps working.
            if (m_data.Contains(handle) && !m_default.Equals(handle))
            {
                m_data.Unload(handle);
            }
        }

        /// <summary>
        /// Unloads and clears the stored Material data.
        /// </summary>
        public void Unload()
        {
            // This overload has no default-material guard, unlike Unload(name).
            m_data.Unload();
        }

        #endregion
    }

}
