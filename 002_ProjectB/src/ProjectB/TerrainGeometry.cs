/*
 * Turns the terrain's height, normal and color arrays into a fixed 4×4 grid of chunk meshes. The
 * constructor builds one index buffer for a patch of 64×64 cells (65×65 vertices) that all chunk
 * meshes share, then gives each chunk its own position, normal and color buffers and a world
 * offset. Update takes a range of vertices and works out which chunks the range touches. For each
 * of those chunks it queues three thread-pool jobs, which copy positions, normals and colors from
 * the terrain arrays into the chunk's scratch arrays and pass them to its mesh. Each job sets its
 * own event, and Update calls m_events.Wait() after every job has been queued.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// For generating and updating terrain geometry.
    /// </summary>
    public class TerrainGeometry
    {
        public const int GRIDHEIGHT = 4; // The number of rows, measured in chunks.
        public const int GRIDWIDTH = 4; // The number of columns, measured in chunks.

        private const int CHUNKWIDTH = 64; // The number of columns (and the number of rows) of spaces that exist in a single chunk mesh.
        private const int CHUNKWIDTHH = 32; // The chunk width divided by 2.
        private const int CHUNKVERTWIDTH = 65; // The number of columns (and the number of rows) of vertices that exist in a single chunk mesh.
        /// <summary>
        /// 65 × 65 vertices per chunk.
        /// </summary>
        private const int CHUNKVERTCOUNT = 4225;
        /// <summary>
        /// 64 × 64 cells, each split into two triangles.
        /// </summary>
        private const int CHUNKTRIANGLECOUNT = 8192;
        /// <summary>
        /// 8192 triangles × 3 indices.
        /// </summary>
        private const int CHUNKINDEXCOUNT = 24576;
        private const float CHUNKWIDTHF = 256f;
        /// <summary>
        /// 1/256, the inverse of CHUNKWIDTHF.
        /// </summary>
        private const float CHUNKWIDTHFINV = 0.00390625f;
        private const float CHUNKWIDTHHF = 128f;

        private TerrainChunk[] m_chunkGrid = null;
        private IndexBuffer m_indexBuffer;
        private List<MeshEntity> m_meshes;
        private EventPool m_events;

        public TerrainGeometry(BufferFactory bufferFactory)
        {
            IndexBuffer ib = bufferFactory.CreateIndexBuffer(CHUNKINDEXCOUNT);
            ushort[] indices = new ushort[CHUNKINDEXCOUNT];
            int iIndex = 0;

            // i is the cell row and j the cell column, and vertex rows are 65 apart. The cell at
            // row 0, column 0 gives triangles 1, 0, 65 and 65, 66, 1. The largest index, 64 + 65 ×
            // 64 = 4224, fits in a ushort.
            for (int i = 0; i < CHUNKWIDTH; i++)
            {
                for (int j = 0; j < CHUNKWIDTH; j++)
                {
                    int i1 = j, i2 = j + 1, j1 = CHUNKVERTWIDTH * i, j2 = CHUNKVERTWIDTH * (i + 1);

                    ushort i1j2 = (ushort)(i1 + j2);
                    ushort i2j2 = (ushort)(i2 + j2);
                    ushort i1j1 = (ushort)(i1 + j1);
                    ushort i2j1 = (ushort)(i2 + j1);

                    indices[iIndex] = i2j1; iIndex++;
                    indices[iIndex] = i1j1; iIndex++;
                    indices[iIndex] = i1j2; iIndex++;

                    indices[iIndex] = i1j2; iIndex++;
                    indices[iIndex] = i2j2; iIndex++;
                    indices[iIndex] = i2j1; iIndex++;
                }
            }

            ib.SetData<ushort>(indices);
            m_indexBuffer = ib;

            Handle<Material> terMat = new Handle<Material>("mat_terrain"); // For all terrain.

            m_meshes = new List<MeshEntity>();
            m_chunkGrid = new TerrainChunk[GRIDWIDTH * GRIDHEIGHT];
            // The grid slot is i + j × GRIDWIDTH, but m_meshes receives the chunks with i in the
            // outer loop, so the list order differs from the grid order. For example, list item 1
            // is grid slot 4.
            for (int i = 0; i < GRIDWIDTH; i++)
            {
                for (int j = 0; j < GRIDHEIGHT; j++)
                {
                    // Chunk (i, j) sits at (256i, 256j), shifted by Terrain.TerrainOffset.
                    Vector3 offset = new Vector3(i * CHUNKWIDTHF, j * CHUNKWIDTHF, 0f);
                    offset = offset + Terrain.TerrainOffset;
                    Mesh m = new Mesh(terMat);
                    m.PositionBuffer = bufferFactory.CreatePositionBuffer(CHUNKVERTCOUNT);
                    m.NormalBuffer = bufferFactory.CreateNormalBuffer(CHUNKVERTCOUNT);
                    m.ColorBuffer = bufferFactory.CreateColorBuffer(CHUNKVERTCOUNT);
                    m.IndexBuffer = m_indexBuffer;
                    m.FinalizeBinding();
                    TerrainChunk tc = new TerrainChunk(m, offset);
                    m_chunkGrid[i + (j * GRIDWIDTH)] = tc;
                    m_meshes.Add(tc.MeshEntity);
                }
            }

            m_events = new EventPool();
        }

        private TerrainChunk GetChunk(int i, int j)
        {
            return m_chunkGrid[i + (j * GRIDWIDTH)];
        }

        public List<MeshEntity> Meshes { get { return m_meshes; } }

        public void Update(Terrain terrain)
        {
            Update(terrain, 0, Terrain.TERRAINVWIDTH, 0, Terrain.TERRAINVHEIGHT);
        }

        public void Update(Terrain terrain, Vector3 position)
        {
            // Builds a window of 32 vertices on each side of the nearest vertex, clamped to the
            // terrain's vertex dimensions. For example, a nearest i of 10 gives minI 0 (clamped
            // from -22) and maxI 42.
            int i = Terrain.GetNearestI(position.X);
            int j = Terrain.GetNearestJ(position.Y);

            int minI = i - CHUNKWIDTHH;
            minI = MathUtil.Max(minI, 0);

            int maxI = i + CHUNKWIDTHH;
            maxI = MathUtil.Min(maxI, Terrain.TERRAINVWIDTH);

            int minJ = j - CHUNKWIDTHH;
            minJ = MathUtil.Max(minJ, 0);

            int maxJ = j + CHUNKWIDTHH;
            maxJ = MathUtil.Min(maxJ, Terrain.TERRAINVHEIGHT);

            Update(terrain, minI, maxI, minJ, maxJ);
        }

        public void Update(Terrain terrain, int minI, int maxI, int minJ, int maxJ)
        {
            int width = maxI - minI;
            int height = maxJ - minJ;

            // The chunk range runs from minI's chunk and spans width / 64 more chunks, capped at
            // the last grid column or row. For example, minI 100 and maxI 164 give chunkI 1, width
            // 64 and chunkIMax 2.
            int chunkI = minI / CHUNKWIDTH;
            int chunkIMax = (width / CHUNKWIDTH) + chunkI;
            chunkIMax = MathUtil.Min(chunkIMax, GRIDWIDTH - 1);

            int chunkJ = minJ / CHUNKWIDTH;
            int chunkJMax = (height / CHUNKWIDTH) + chunkJ;
            chunkJMax = MathUtil.Min(chunkJMax, GRIDHEIGHT - 1);

            for (int j = chunkJ; j <= chunkJMax; j++)
            {
                for (int i = chunkI; i <= chunkIMax; i++)
                {
                    TerrainChunk tc = GetChunk(i, j);
                    // The whole chunk is refreshed, not just the requested window. Each chunk
                    // spans 65 vertices, so chunk i's last column is the same as chunk i + 1's
                    // first column. The maximum bounds are exclusive.
                    int chunkMinI = i * CHUNKWIDTH;
                    int chunkMinJ = j * CHUNKWIDTH;
                    int chunkMaxI = chunkMinI + CHUNKVERTWIDTH;
                    int chunkMaxJ = chunkMinJ + CHUNKVERTWIDTH;
                    // The terrain's vertex width is passed as the row stride for indexing the flat
                    // terrain arrays.
                    tc.SetUpdateBounds(chunkMinI, chunkMinJ, chunkMaxI, chunkMaxJ, Terrain.TERRAINVWIDTH);

                    // Each job's event and source array are set before the job is queued, so the
                    // worker finds both when it starts. The three jobs write to separate scratch
                    // arrays.
                    m_events.NextEventWait(out tc.PositionUpdateEvent);
                    tc.HeightData = terrain.Heights;
                    ThreadPool.QueueUserWorkItem(tc.SetMeshPositions);

                    m_events.NextEventWait(out tc.NormalUpdateEvent);
                    tc.NormalData = terrain.Normals;
                    ThreadPool.QueueUserWorkItem(tc.SetMeshNormals);

                    m_events.NextEventWait(out tc.ColorUpdateEvent);
                    tc.ColorData = terrain.Colors;
                    ThreadPool.QueueUserWorkItem(tc.SetMeshColors);
                }
            }

            m_events.Wait();
        }

        /// <summary>
        /// Holds one chunk's mesh entity, scratch arrays sized for its 4225 vertices, and the
        /// source range set by SetUpdateBounds before the three jobs run.
        /// </summary>
        private class TerrainChunk
        {
            private MeshEntity m_meshEnt;
            private Vector3 m_offset;
            private Vector3[] PositionTemp = new Vector3[CHUNKVERTCOUNT];
            private Vector3[] NormalTemp = new Vector3[CHUNKVERTCOUNT];
            private Color[] ColorTemp = new Color[CHUNKVERTCOUNT];
            private float m_highest;
            private float m_lowest;
            private int m_minI;
            private int m_minJ;
            private int m_maxI;
            private int m_maxJ;
            private int m_arrayWidth;

            public ManualResetEvent PositionUpdateEvent;
            public ManualResetEvent NormalUpdateEvent;
            public ManualResetEvent ColorUpdateEvent;
            public float[] HeightData;
            public Vector3[] NormalData;
            public Color[] ColorData;

            public TerrainChunk(Mesh mesh, Vector3 offset)
            {
                m_meshEnt = new MeshEntity(mesh);
                m_meshEnt.Spatial.Position = offset;
                m_offset = offset;
                m_highest = 0f;
                m_lowest = 0f;
                PositionUpdateEvent = null;
                NormalUpdateEvent = null;
                ColorUpdateEvent = null;
                HeightData = null;
                NormalData = null;
                ColorData = null;
            }

            /// <summary>
            /// Bounds are half-open: a minimum is included and a maximum is excluded.
            /// </summary>
            public void SetUpdateBounds(int minI, int minJ, int maxI, int maxJ, int arrayWidth)
            {
                m_minI = minI;
                m_minJ = minJ;
                m_maxI = maxI;
                m_maxJ = maxJ;
                m_arrayWidth = arrayWidth;
            }

            public MeshEntity MeshEntity { get { return m_meshEnt; } }

            /// <summary>
            /// Each vertex gets chunk-local grid coordinates from 0 to 64 and the terrain height as
            /// Z, read row-major at i + j × arrayWidth.
            /// </summary>
            public void SetMeshPositions(object obj)
            {
                // The extremes start at 0, so the measured height range always includes 0.
                float highest = 0f;
                float lowest = 0f;
                int index = 0;
                for (int j = m_minJ; j < m_maxJ; j++)
                {
                    for (int i = m_minI; i < m_maxI; i++)
                    {
                        float localI = i - m_minI;
                        float localJ = (j - m_minJ);
                        int heightIndex = i + (j * m_arrayWidth);
                        PositionTemp[index] = new Vector3(localI, localJ, HeightData[heightIndex]);
                        if (HeightData[heightIndex] > highest)
                        {
                            highest = HeightData[heightIndex];
                        }
                        else if (HeightData[heightIndex] < lowest)
                        {
                            lowest = HeightData[heightIndex];
                        }
                        index++;
                    }
                }

                m_highest = highest;
                m_lowest = lowest;

                // The bound's centre has X and Y fixed at CHUNKWIDTHHF and Z midway between the
                // extremes. For example, heights from -2 to 6 give a centre Z of 2 and a
                // half-extent of 4.
                float centerz = (m_highest + m_lowest) * 0.5f;
                Vector3 center = new Vector3();
                center.X = CHUNKWIDTHHF;
                center.Y = CHUNKWIDTHHF;
                center.Z = centerz;

                m_meshEnt.Bound.Set(center, (highest - lowest) * 0.5f, 45.44f);
                m_meshEnt.Spatial.Scale = Terrain.TerrainSpatialScale;
                m_meshEnt.Mesh.Positions = PositionTemp;
                // The field is cleared before Set is called. After Set, a later Update may store a
                // new event in this field, and clearing it afterwards would wipe that new event.
                // The null check lets the method run without any event.
                if (PositionUpdateEvent != null)
                {
                    ManualResetEvent evt = PositionUpdateEvent;
                    PositionUpdateEvent = null;
                    evt.Set();
                }
            }

            public void SetMeshNormals(object obj)
            {
                int index = 0;
                for (int j = m_minJ; j < m_maxJ; j++)
                {
                    for (int i = m_minI; i < m_maxI; i++)
                    {
                        // Normals are copied in the same row-major order as the positions, so
                        // vertex k lines up across all three arrays.
                        NormalTemp[index] = NormalData[i + (j * m_arrayWidth)];
                        index++;
                    }
                }
                m_meshEnt.Mesh.Normals = NormalTemp;
                if (NormalUpdateEvent != null)
                {
                    ManualResetEvent evt = NormalUpdateEvent;
                    NormalUpdateEvent = null;
                    evt.Set();
                }
            }

            public void SetMeshColors(object obj)
            {
                int index = 0;
                for (int j = m_minJ; j < m_maxJ; j++)
                {
                    for (int i = m_minI; i < m_maxI; i++)
                    {
                        // Colors follow the same walk as the positions and normals.
                        ColorTemp[index] = ColorData[i + (j * m_arrayWidth)];
                        index++;
                    }
                }
                m_meshEnt.Mesh.Colors = ColorTemp;
                if (ColorUpdateEvent != null)
                {
                    ManualResetEvent evt = ColorUpdateEvent;
                    ColorUpdateEvent = null;
                    evt.Set();
                }
            }
        }
    }
}
