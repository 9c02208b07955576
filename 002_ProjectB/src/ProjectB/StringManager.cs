/*
 * Holds two string tables keyed by handles under a shared comparer. One maps the handle built from
 * a string back to that string, and the other maps a named key to display text. Add refuses to
 * rebind a handle to different text, while AddText overwrites. Both Get methods return null for an
 * unknown handle, and the constructor seeds one entry in each table.
 */
using System;
using System.Collections.Generic;

namespace ProjectB
{
    public class StringManager
    {
        private Dictionary<Handle<string>, string> m_data;
        private Dictionary<Handle<string>, string> m_text;

        public StringManager()
        {
            m_data = new Dictionary<Handle<string>, string>(Handle<string>.Comparer);
            m_text = new Dictionary<Handle<string>, string>(Handle<string>.Comparer);

            Add("IT'S MAGIC IN HERE");
            AddText("txt_def", "This is default text");
        }

        public string Get(Handle<string> handle)
        {
            string data = null;

            if (m_data.ContainsKey(handle))
            {
                data = m_data[handle];
            }

            return data;
        }
        public string GetText(Handle<string> handle)
        {
            string data = null;

            if (m_text.ContainsKey(handle))
            {
                data = m_text[handle];
            }

            return data;
        }

        public Handle<string> Add(string name)
        {
            Handle<string> handle = new Handle<string>(name);

            if (!m_data.ContainsKey(handle))
            {
                m_data.Add(handle, name);
            }
            else
            {
                // Two different names whose handles compare equal would make lookups ambiguous, so
                // this throws instead of returning a shared handle.
                if (!object.Equals(m_data[handle], name))
                {
                    throw new System.Exception();
                }
            }

            return handle;
        }
        public Handle<string> AddText(string name, string text)
        {
            Handle<string> handle = new Handle<string>(name);

            if (!m_text.ContainsKey(handle))
            {
                m_text.Add(handle, text);
            }
            else
            {
                // A repeated key replaces the earlier text, so the latest AddText for a name wins.
                m_text[handle] = text;
            }

            return handle;
        }
    }
}
