/*
 * Loads prop definitions by name and turns each one into a Prop. Its name and category text are
 * registered with the shared StringManager, and its model, LOD model, material and particle names
 * are wrapped as handles. Loaded props sit in a dictionary, each with its own ContentManager. Get
 * answers any handle it does not find with the default prop loaded in the constructor. GetList and
 * Count expose what is loaded, and a single-name Unload never removes the default.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ProjectB
{
    public class PropManager
    {
        private StringManager m_strings;

        private ContentManager m_contentMaster;

        private ContentDictionary<Prop> m_data;
        private Handle<Prop> m_default;

        public PropManager(StringManager strings, ContentManager contentManager)
        {
            m_strings = strings;
            m_contentMaster = contentManager;
            m_data = new ContentDictionary<Prop>();

            m_default = Load("prp_def");
        }

        public bool IsLoaded(Handle<Prop> handle)
        {
            return m_data.Contains(handle);
        }
        /// <summary>
        /// Unlike the particle manager, no handle is treated as null here: every miss returns the
        /// default prop.
        /// </summary>
        public Prop Get(Handle<Prop> handle)
        {
            Prop prop = null;
            if (m_data.Contains(handle))
            {
                prop = m_data.Get(handle);
            }
            else
            {
                prop = m_data.Get(m_default);
            }
            return prop;
        }
        public List<Handle<Prop>> GetList() { return m_data.GetList(); }
        public int Count { get { return m_data.Count; } }

        public Handle<Prop> Load(string name)
        {
            Handle<Prop> handle = new Handle<Prop>(name);
            if (!m_data.Contains(handle))
            {
                ContentManager newMaster = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);
                PropData propData;
                int numTries = 0;
                // Ten attempts with a one-second sleep after each failure. If all of them fail,
                // nothing is added and Get falls back to the default.
                while (numTries < 10)
                {
                    try
                    {
                        propData = newMaster.Load<PropData>(name);

                        // Only handles are built for the model, material and particle names;
                        // nothing is loaded for them here. m_strings.Add throws if a name's handle
                        // is already bound to different text, which lands in the catch below and
                        // counts as a failed attempt.
                        Prop prop = new Prop(
                            m_strings.Add(propData.Name), m_strings.Add(propData.Category),
                            new Handle<Model>(propData.Model), new Handle<Model>(propData.LODModel),
                            new Handle<Material>(propData.Material),
                            new Handle<ParticleType>(propData.Particle),
                            propData.Type,
                            propData.Resources, propData.Cash);

                        m_data.Add(handle, name, prop, newMaster);
                        break;
                    }
                    catch
                    {
                        numTries++;
                        Thread.Sleep(1000);
                        continue;
                    }
                }
            }
            return handle;
        }
        public Handle<Prop> Reload(string name)
        {
            // For the default prop Unload does nothing, so Load finds it still present and no
            // reload happens.
            Unload(name);
            return Load(name);
        }
        public void Unload(string name)
        {
            Handle<Prop> handle = new Handle<Prop>(name);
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
