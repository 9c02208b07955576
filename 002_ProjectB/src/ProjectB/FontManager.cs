/*
 * Loads sprite fonts by name and hands them out by handle. Each font is loaded through its own
 * content manager and stored with it in a content dictionary. A default font is loaded at
 * construction, and Get returns it for any handle that is not loaded. Load retries failed loads,
 * and Unload by name never removes the default font.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Threading;

namespace ProjectB
{
  public class FontManager
  {
    private ContentManager                  m_contentMaster;
    private ContentDictionary<SpriteFont>   m_data;                    // We use a dictionary so we can query them with the file name minus extensions
    private Handle<SpriteFont>              m_default;

    public FontManager(ContentManager contentManager)
    {
      m_contentMaster    = contentManager;
      m_data = new ContentDictionary<SpriteFont>();
      // Loaded before any other font so that Get has something to fall back on.
      m_default  = Load("fnt_def");
    }

    public bool IsLoaded(Handle<SpriteFont> handle)
    {
      return m_data.Contains(handle);
    }

    public SpriteFont Get(Handle<SpriteFont> handle)
    {
      SpriteFont sf = null;
      if(m_data.Contains(handle))
        sf = m_data.Get(handle);
      else
        sf = m_data.Get(m_default);
      return sf;
    }

    public Handle<SpriteFont> Load(string name)
    {
      Handle<SpriteFont> handle = new Handle<SpriteFont>(name);
      if (!m_data.Contains(handle))
      {
        // A separate content manager per font is handed to m_data together with the font, so each
        // font can be unloaded on its own.
        ContentManager content      = new ContentManager(m_contentMaster.ServiceProvider, m_contentMaster.RootDirectory);

        // Up to 10 tries, with a one-second sleep after each failure. A font that never loads
        // blocks the caller for about 10 seconds.
        for(int attempts = 0;attempts < 10;attempts++)
        {
          try
          {                                            
            SpriteFont sf = content.Load<SpriteFont>(name);                      
            m_data.Add(handle, name, sf, content);
            break;
          }catch  {
          Thread.Sleep(1000);
          }
        }
        // Every try failed: release the unused content manager. The handle is still returned, and
        // Get on it yields the default font.
        if (!m_data.Contains(handle))
          content.Dispose();
      }
      return handle;
    }

    /// <summary>
    /// For the default font, Unload does nothing and Load finds it already present, so the same
    /// font stays loaded.
    /// </summary>
    public Handle<SpriteFont> Reload(string name)
    {
      Unload(name);
      return Load(name);
    }

    public void Unload(string name)
    {
      Handle<SpriteFont> handle = new Handle<SpriteFont>(name);
      if (m_data.Contains(handle) && !m_default.Equals(handle))
        m_data.Unload(handle);
    }

    public void Unload()
    {
      m_data.Unload();
    }
    
  }
}
