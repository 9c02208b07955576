/*
 * Creates GPU buffers on the graphics manager's device: 16-bit index buffers, and vertex buffers
 * that each hold a single attribute (position, normal, tangent, texture coordinate or color).
 * Every vertex declaration has one element at offset 0, so a mesh binds several of these buffers
 * side by side as separate streams. The device is read through the manager at each call, so
 * buffers can be made only once that device exists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Creates the buffers of a Mesh: 16-bit indices and one vertex stream per element, rewritten every frame.
    /// </summary>
    public class BufferFactory
    {
        private GraphicsDeviceManager m_graphics;

        public BufferFactory(GraphicsDeviceManager graphics)
        {
            m_graphics = graphics;
        }

        public IndexBuffer CreateIndexBuffer(int count)
        {
            // Sixteen-bit indices can address vertices 0 to 65535 only; count is the number of
            // indices, not of bytes.
            return new IndexBuffer(m_graphics.GraphicsDevice, IndexElementSize.SixteenBits, count, BufferUsage.WriteOnly);
        }

        public VertexBuffer CreatePositionBuffer(int count)
        {
            return CreateVertexBuffer(count, VertexElementFormat.Vector3, VertexElementUsage.Position);
        }

        public VertexBuffer CreateNormalBuffer(int count)
        {
            return CreateVertexBuffer(count, VertexElementFormat.Vector3, VertexElementUsage.Normal);
        }

        public VertexBuffer CreateTangentBuffer(int count)
        {
            return CreateVertexBuffer(count, VertexElementFormat.Vector3, VertexElementUsage.Tangent);
        }

        public VertexBuffer CreateTexCoordBuffer(int count)
        {
            return CreateVertexBuffer(count, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate);
        }

        public VertexBuffer CreateColorBuffer(int count)
        {
            return CreateVertexBuffer(count, VertexElementFormat.Color, VertexElementUsage.Color);
        }

        private VertexBuffer CreateVertexBuffer(int count, VertexElementFormat format, VertexElementUsage usage)
        {
            // With one element at offset 0, the stride is that format's size: 12 bytes for
            // Vector3, 8 for Vector2, 4 for Color.
            VertexDeclaration declaration = new VertexDeclaration(new VertexElement(0, format, usage, 0));
            // A dynamic buffer, handed back as its VertexBuffer base type.
            return new DynamicVertexBuffer(m_graphics.GraphicsDevice, declaration, count, BufferUsage.WriteOnly);
        }
    }
}
