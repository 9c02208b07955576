/*
 * Loads effects by name, keeps a Shader wrapper for each handle, and hands out a default shader
 * for any handle that is not loaded. The constructor loads "fx_def" as that default, Get falls
 * back to it, and the single-name Unload never removes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
  public class ShaderManager
  {
    ContentManager m_contentMaster;
    ContentDictionary<Effect> m_data;
    Dictionary<Handle<Effect>, Shader> m_shaders;
    Handle<Effect> m_default;

    public ShaderManager(ContentManager contentManager)
    {
      m_contentMaster = contentManager;
      m_data = new ContentDictionary<Effect>();
      m_shaders = new Dictionary<Handle<Effect>, Shader>(Handle<Effect>.Comparer);

      m_default = Load("fx_def");
    }

    public bool IsLoaded(Handle<Effect> handle)
    {
      return m_data.Contains(handle);
    }

    public Shader Get(Handle<Effect> handle)
    {
      Shader shader = null;
      if (m_shaders.ContainsKey(handle))
        shader = m_shaders[handle];
      else
      {
        shader = m_shaders[m_default];
      }
      return shader;
    }

    public Handle<Effect> Load(string name)
    {
      var handle = new Handle<Effect>(name);
      if (!m_data.Contains(handle))
      {
        // Each effect gets its own ContentManager, sharing the master's services and root
        // directory, and that manager is stored with the effect in m_data.
        ContentManager contentManager = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);

        const int maxAttempts = 10;

        // Loading makes up to ten attempts one second apart. If all of them fail, the manager is
        // disposed and the handle is still returned, so Get serves the default for it.
        for (int attempt = 0; attempt < maxAttempts; ++attempt)
        {
          try
          {
            var effect = contentManager.Load<Effect>(name);
            m_shaders.Add(new Handle<Effect>(name), new Shader(effect));
            m_data.Add(handle, name, effect, contentManager);
            break; //success
          }
          catch
          {//race condition on windows, just sleep and try again
            System.Threading.Thread.Sleep(1000);
          }              
        }
        if (!m_data.Contains(handle))
          contentManager.Dispose();
      }

      return handle;
    }


    public Handle<Effect> Reload(string name)
    {
      // For the default, Unload does nothing and Load finds it already loaded, so reloading it
      // keeps the existing effect.
      Unload(name);
      return Load(name);
    }

    public void Unload(string name)
    {
      Handle<Effect> handle = new Handle<Effect>(name);
      if (m_data.Contains(handle) && !m_default.Equals(handle)
        )
      {
        m_data.Unload(handle);
        m_shaders.Remove(handle);
      }
    }

    public void Unload()
    {
      // This removes every effect, the default included.
      m_data.Unload();
      m_shaders.Clear();
    }
  }
}
