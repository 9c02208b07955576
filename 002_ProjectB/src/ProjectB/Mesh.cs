/*
 * Holds one material's per-attribute vertex buffers and index buffer, and defers writes to them.
 * Buffers are assigned through the *Buffer properties, then FinalizeBinding builds the binding
 * array. The array-valued setters stage copies of new data under a lock, and reading Buffers
 * uploads everything staged before returning the bindings. The primitive count is derived from the
 * index data and can be lowered to draw part of the mesh.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ProjectB
{
  public class Mesh
  {
    Handle<Material> m_material;

    VertexBuffer m_positions;
    VertexBuffer m_normals;
    VertexBuffer m_tangents;
    VertexBuffer m_uvs;
    VertexBuffer m_colors;

    IndexBuffer m_indices;

    int m_maxPrimitiveCount;
    int m_primitiveCount;

    VertexBufferBinding[] m_bufferArray;

    // Workers fill meshes while the main thread waits for them, and under OpenGL only the main thread may
    // touch the GPU: the setters keep a copy, which reaches its buffer when the main thread binds the mesh.
    Dictionary<VertexBuffer, Array> m_staged = new Dictionary<VertexBuffer, Array>();
    Dictionary<VertexBuffer, Array> m_pending = new Dictionary<VertexBuffer, Array>();
    UInt16[] m_pendingIndices;

    public Mesh(Handle<Material> material)
    {
      m_material = material;

      m_positions = null;
      m_normals = null;
      m_tangents = null;
      m_uvs = null;
      m_colors = null;

      m_indices = null;
      m_bufferArray = null;

      m_maxPrimitiveCount = 0;
      m_primitiveCount = 0;
    }

    
    public Handle<Material> Material
    {
      get { return m_material; }
      set { m_material = value; }
    }

    /// <summary>
    /// Run this after the buffers are assigned, and again whenever one changes; until then Buffers
    /// returns null. Bindings follow the fixed order positions, normals, tangents, texture
    /// coordinates, colors, skipping any that are unassigned.
    /// </summary>
    public void FinalizeBinding()
    {
      var buffers = new List<VertexBuffer>(4);

      if (m_positions != null)
        buffers.Add(m_positions);

      if(m_normals != null)
        buffers.Add(m_normals);

      if(m_tangents != null)
        buffers.Add(m_tangents);

      if(m_uvs != null)
        buffers.Add(m_uvs);


      if (m_colors != null)
        buffers.Add(m_colors);

      m_bufferArray = new VertexBufferBinding[buffers.Count];

      int numBuffers = buffers.Count;
      for(int i = 0; i < numBuffers; ++i)
      {
        m_bufferArray[i] = new VertexBufferBinding(buffers[i]);
      }
    }

    public VertexBufferBinding[] Buffers
    {
      get { Upload(); return m_bufferArray; }
    }

    /// <summary>
    /// The copy for each buffer is reused while the length matches. Staging twice before an upload
    /// therefore overwrites the same array, so only the latest data is written. The caller may
    /// reuse its own array immediately.
    /// </summary>
    void Stage<T>(VertexBuffer buffer, T[] value) where T : struct
    {
      // This lock also guards m_staged and m_pendingIndices.
      lock (m_pending)
      {
        Array copy;
        if (!m_staged.TryGetValue(buffer, out copy) || copy.Length != value.Length)
        {
          copy = new T[value.Length];
          m_staged[buffer] = copy;
        }
        Array.Copy(value, copy, value.Length);
        m_pending[buffer] = copy;
      }
    }

    void Upload()
    {
      lock (m_pending)
      {
        foreach (var pending in m_pending)
        {
          // The element type picks the SetData overload. Any array that is neither Vector3[] nor
          // Vector2[] is taken as Color[], the only other type the setters stage.
          if (pending.Value is Vector3[] vectors) pending.Key.SetData(vectors);
          else if (pending.Value is Vector2[] coords) pending.Key.SetData(coords);
          else pending.Key.SetData((Color[])pending.Value);
        }
        m_pending.Clear();
        if (m_pendingIndices != null) m_indices.SetData(m_pendingIndices);
        m_pendingIndices = null;
      }
    }

    public Vector3[] Positions
    {
      // Like the other array setters, this drops the data silently when no buffer has been
      // assigned.
      set { if (m_positions != null) Stage(m_positions, value); }
    }

    public VertexBuffer PositionBuffer
    {
      get { return m_positions; }
      set { m_positions = value; }
    }

    public int VertCount
    {
      get { if (m_positions == null)
          return 0; 
        return m_positions.VertexCount;}
    }

    public Vector3[] Normals
    {
      set { if (m_normals != null) Stage(m_normals, value); }
    }

    public VertexBuffer NormalBuffer
    {
      get { return m_normals; }
      set { m_normals = value; }
    }

    public Vector3[] Tangents
    {
      set { if (m_tangents != null) Stage(m_tangents, value); }
    }

    public VertexBuffer TangentBuffer
    {
      get { return m_tangents; }
      set {m_tangents = value; }
    }

    public Vector2[] TexCoords
    {
      set { if(m_uvs != null) Stage(m_uvs, value); }
    }

    public VertexBuffer TexCoordBuffer
    {
      get { return m_uvs; }
      set { m_uvs = value; }
    }

    public Color[] Colors
    {
      set { if(m_colors != null) Stage(m_colors, value); }
    }

    public VertexBuffer ColorBuffer
    {
      get { return m_colors; }
      set { m_colors = value; }
    }

    public UInt16[] Indices
    {
      set { if (m_indices != null)
        {
          lock (m_pending) m_pendingIndices = (UInt16[])value.Clone();
          // There are three indices per triangle, so 300 indices give 100 primitives. Setting new
          // indices also resets PrimitiveCount to the full count.
          m_maxPrimitiveCount = value.Length / 3;
          m_primitiveCount = m_maxPrimitiveCount;
        } }
    }

    public IndexBuffer IndexBuffer
    {
      get { return m_indices; }
      set
      {
        m_indices = value;
        m_maxPrimitiveCount = m_indices.IndexCount / 3;
        m_primitiveCount = m_maxPrimitiveCount;
      }
    }

    public int IndexCount
    {
      get { 
        // This requires an assigned index buffer.
        return m_indices.IndexCount; }
    }

    public int PrimitiveCount
    {
      get { return m_primitiveCount; }
      // Values outside 0 to the maximum are ignored, so the mesh can draw a prefix of its
      // triangles without running past the index data.
      set { if(value>=0 && value <= m_maxPrimitiveCount)
        m_primitiveCount = value; }
    }
  }
}
