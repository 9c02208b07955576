/*
 * Builds and refreshes ribbon meshes for polytrail entities, with each ribbon oriented to face the
 * camera. The constructor creates a fixed pool of meshes. They all share one index buffer and one
 * texture-coordinate buffer, and each has its own position, normal, tangent and color buffers. The
 * constructor also creates a few worker objects. Each Update splits the controller's entity list
 * into consecutive blocks and queues each block on the thread pool with its own event, then calls
 * m_events.Wait(). A worker reads per-node positions, sizes and opacities from the shared
 * PolytrailGroup arrays, turns each node into two vertices spread across the trail, and sets its
 * event when its block is finished.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// For generating and animating mesh geometry.
    /// </summary>
    public class PolytrailGeometry
    {
        private const int MaxProcessors = 4; // Maximum number of processors to use.
        private const int ProcessorGroups = 20; // Maximum number of groups.
        private const int MaxMeshes = 80; // This assumes a limit of 20 * 4 polytrail systems.
        private const int NodesPerSystem = 60; // The maximum number of nodes per system.
        /// <summary>
        /// 60 nodes give 59 quads, each quad has 2 triangles, and each triangle has 3 indices.
        /// </summary>
        private const int IndexCount = 354; // 2 * 3 * 59
        private const int VertexCount = NodesPerSystem * 2; // Two vertices per system node.

        public List<MeshEntity> Meshes;
        private PolytrailGeometryProcessor[] m_geoProcessors;
        private EventPool m_events;

        /// <summary>
        /// Constructs the Polytrail geometry object.
        /// </summary>
        /// <param name="bufferFactory">The active buffer factory.</param>
        public PolytrailGeometry(BufferFactory bufferFactory)
        {
            Meshes = new List<MeshEntity>(MaxMeshes);

            // Create a shared index buffer.
            IndexBuffer ib = bufferFactory.CreateIndexBuffer(IndexCount);
            ushort[] indexData = new ushort[IndexCount];
            ushort vert = 0;
            // Each pass writes two triangles that join one node's vertex pair (vert, vert + 1) to
            // the next node's pair (vert + 2, vert + 3). The first pass writes 0, 2, 1 and 1, 2,
            // 3. After 59 passes vert has reached 116, and the highest index is 119, the last of
            // the 120 vertices.
            for (int i = 0; i < IndexCount; )
            {
                indexData[i++] = vert;
                indexData[i++] = (ushort)(vert + 2);
                indexData[i++] = (ushort)(vert + 1);
                indexData[i++] = (ushort)(vert + 1);
                indexData[i++] = (ushort)(vert + 2);
                indexData[i++] = (ushort)(vert + 3);
                vert += 2;
            }
            ib.SetData<ushort>(indexData);

            // Create a shared texture coordinates buffer.
            Vector2[] texCoords = new Vector2[VertexCount];
            // Each pass writes four coordinates and so covers two nodes. U alternates between 0
            // and 1 from node to node, and the V pattern repeats every two nodes. 30 passes fill
            // all 120 vertices.
            for (int i = 0; i < VertexCount; )
            {
                texCoords[i++] = new Vector2(0.0f, 0.0f);
                texCoords[i++] = new Vector2(0.0f, 1.0f);
                texCoords[i++] = new Vector2(1.0f, 1.0f);
                texCoords[i++] = new Vector2(1.0f, 0.0f);
            }
            VertexBuffer tb = bufferFactory.CreateTexCoordBuffer(VertexCount);
            tb.SetData<Vector2>(texCoords);

            // The worker replaces this material with the entity's PolytrailType.Material whenever
            // the entity is active and has more than one node.
            Handle<Material> polytrailMat = new Handle<Material>(0u);

            // Mesh i is paired with entity i by the workers in Update.
            for (int i = 0; i < MaxMeshes; i++)
            {
                Mesh m = new Mesh(polytrailMat);
                m.PositionBuffer = bufferFactory.CreatePositionBuffer(VertexCount);
                m.NormalBuffer = bufferFactory.CreateNormalBuffer(VertexCount);
                m.TangentBuffer = bufferFactory.CreateTangentBuffer(VertexCount);
                m.ColorBuffer = bufferFactory.CreateColorBuffer(VertexCount);
                m.TexCoordBuffer = tb;
                m.IndexBuffer = ib;
                m.FinalizeBinding();
                MeshEntity me = new MeshEntity(m);
                me.ForceAlpha = true;
                Meshes.Add(me);
            }

            // Each worker has its own scratch arrays, so workers running at the same time never
            // write to the same buffers.
            m_geoProcessors = new PolytrailGeometryProcessor[MaxProcessors];
            for (int i = 0; i < MaxProcessors; i++)
            {
                m_geoProcessors[i] = new PolytrailGeometryProcessor(VertexCount);
            }

            m_events = new EventPool();
        }

        /// <summary>
        /// Updates polytrail geometry.
        /// </summary>
        public void Update(RunTime runTime, Camera camera, PolytrailController polytrailController)
        {
            int entityCount = polytrailController.PolytrailEntities.Count;
            int startIndex = 0;
            // Blocks are ProcessorGroups entities long: worker 0 takes entities 0–19, worker 1
            // takes 20–39, and so on. A new block is started only while the running start index is
            // below the entity count.
            for (int processorIndex = 0; processorIndex < ProcessorGroups && startIndex < entityCount; processorIndex++)
            {
                PolytrailGeometryProcessor pgp = m_geoProcessors[processorIndex];


                pgp.StartIndex = startIndex;
                startIndex += ProcessorGroups;
                pgp.EndIndex = startIndex;

                // The workers' inputs are written before the work item is queued, so the worker
                // reads this frame's camera position and lists.
                pgp.CameraPosition = camera.Position;
                pgp.UpVector = Vector3.UnitZ;
                pgp.Meshes = Meshes;
                pgp.Entities = polytrailController.PolytrailEntities;
                pgp.Group = polytrailController.PolytrailGroup;

                // The event is taken before the job is queued so that the worker already holds the
                // event it must Set.
                m_events.NextEventWait(out pgp.UpdateEvent);
                ThreadPool.QueueUserWorkItem(pgp.Update);
            }

            // The wait comes once after the loop rather than after each queue call, so the blocks
            // can run at the same time as one another.
            m_events.Wait();
        }

        /// <summary>
        /// Holds the inputs for one block, which Update sets before queuing the job, plus scratch
        /// arrays with room for one system's 120 vertices.
        /// </summary>
        private class PolytrailGeometryProcessor
        {
            public int StartIndex;
            public int EndIndex;
            public Vector3 CameraPosition;
            public Vector3 UpVector;
            public List<MeshEntity> Meshes;
            public List<PolytrailEntity> Entities;
            public PolytrailGroup Group;
            public ManualResetEvent UpdateEvent;
            private Vector3[] TempVerts;
            private Color[] TempColors;
            private Vector3[] TempNorms;
            private Vector3[] TempTangents;

            public PolytrailGeometryProcessor(int count)
            {
                TempVerts = new Vector3[count];
                TempColors = new Color[count];
                TempNorms = new Vector3[count];
                TempTangents = new Vector3[count];
            }

            /// <summary>
            /// The object parameter is not used; it is there so the method matches the thread-pool
            /// callback signature.
            /// </summary>
            public void Update(object obj)
            {
                Vector3[] positions = Group.Positions;
                float[] sizes = Group.Sizes;
                float[] opacities = Group.Opacities;
                Vector3[] velocities = Group.Velocities;

                for (int i = StartIndex; i < EndIndex; i++)
                {
                    PolytrailEntity pe = Entities[i];
                    MeshEntity me = Meshes[i];
                    Mesh m = me.Mesh;

                    int nodes = pe.NodeCount;

                    // An inactive entity, or one with fewer than two nodes, has its primitive
                    // count set to zero and its buffers left untouched.
                    if (pe.Active && pe.NodeCount > 1)
                    {
                        m.Material = pe.PolytrailType.Material;
                        me.Tint = pe.Tint;
                        me.Bound = pe.Bound;
                        int index = 0;
                        // The group arrays are flat, with NodesPerSystem slots per entity. For
                        // example, entity 2's nodes start at index 120.
                        int startIndex = i * NodesPerSystem;
                        int endIndex = startIndex + nodes; // Not included.
                        for (int j = startIndex; j < endIndex; j++)
                        {
                            // Node k writes vertices 2k and 2k + 1, one on each side of the trail.
                            int vi = index * 2;
                            index++;
                            int prevVertIndex = j - 1;
                            int nextVertIndex = j + 1;
                            int next = j + 2;
                            // At the ends of the trail, a missing neighbour is replaced by the
                            // node itself, so the direction there comes from the one real
                            // neighbour. With 3 nodes starting at 0, node 0 uses 0 as its previous
                            // node and 1 as its next, and node 2 uses 1 as its previous node and 2
                            // as its next.
                            if (j <= startIndex)
                            {
                                prevVertIndex = j;
                            }
                            else if (j + 2 >= endIndex)
                            {
                                next = j;
                                if (j + 1 >= endIndex)
                                {
                                    nextVertIndex = j;
                                }
                            }
                            Vector3 prevVert = positions[prevVertIndex];
                            Vector3 pos = positions[j];
                            Vector3 nextVert = positions[nextVertIndex];
                            Vector3 nextpos = positions[next];
                            Vector3 viewVector = new Vector3();
                            viewVector.X = CameraPosition.X - pos.X;
                            viewVector.Y = CameraPosition.Y - pos.Y;
                            viewVector.Z = CameraPosition.Z - pos.Z;
                            MathUtil.Normalize(ref viewVector);

                            // Both vectors point backward along the trail: toward the previous
                            // node, and from the next node toward this one. Their sum is therefore
                            // the trail direction averaged over both sides of this node.
                            Vector3 prevVector = prevVert - pos;
                            Vector3 nextVector = pos - nextVert;
                            MathUtil.Normalize(ref prevVector);
                            MathUtil.Normalize(ref nextVector);
                            Vector3 axisVector1 = prevVector + nextVector;
                            // If the two directions cancel, for example where the trail doubles
                            // back on itself, the sum is close to zero and the code uses UnitZ as
                            // the direction instead.
                            if (axisVector1.LengthSquared() < 0.0001f)
                            {
                                axisVector1 = Vector3.UnitZ;
                            }
                            MathUtil.Normalize(ref axisVector1);
                            Color col = new Color(1f, 1f, 1f, opacities[j]);
                            TempColors[vi] = col;
                            TempColors[vi+1] = col;
                            Vector3 axis1;
                            // The cross product of the trail direction and the direction to the
                            // camera gives a sideways axis perpendicular to both, so the ribbon's
                            // width faces the viewer.
                            Vector3.Cross(ref axisVector1, ref viewVector, out axis1);
                            MathUtil.Normalize(ref axis1);

                            Vector3 axis2;
                            // The second cross product is perpendicular to both the sideways axis
                            // and the trail direction. It is stored as the normal, and the
                            // sideways axis is stored as the tangent.
                            Vector3.Cross(ref axis1, ref axisVector1, out axis2);
                            MathUtil.Normalize(ref axis2);
                            TempNorms[vi] = axis2;
                            TempNorms[vi+1] = axis2;

                            TempTangents[vi] = axis1;
                            TempTangents[vi + 1] = axis1;

                            // sizes[j] is used as a half width: the two vertices sit at pos ±
                            // axis1 * size, so the ribbon is twice that size across.
                            float halfWidth = sizes[j];
                            Vector3.Multiply(ref axis1, halfWidth, out axis1);
                            Vector3 vert = new Vector3();
                            vert.X = pos.X + axis1.X;
                            vert.Y = pos.Y + axis1.Y;
                            vert.Z = pos.Z + axis1.Z;
                            TempVerts[vi] = vert;
                            vert = new Vector3();
                            vert.X = pos.X - axis1.X;
                            vert.Y = pos.Y - axis1.Y;
                            vert.Z = pos.Z - axis1.Z;
                            TempVerts[vi+1] = vert;
                        }
                        m.Positions = TempVerts;
                        m.Normals = TempNorms;
                        m.Tangents = TempTangents;
                        m.Colors = TempColors;
                        // n nodes form n - 1 quads with two triangles each. For example, 60 nodes
                        // give 118 triangles, which uses all 354 shared indices.
                        m.PrimitiveCount = MathUtil.Max(0, index - 1) * 2;
                    }
                    else
                    {
                        m.PrimitiveCount = 0;
                    }
                }
                // The event is set only after every entity in the block has been processed,
                // including entities that were skipped.
                UpdateEvent.Set();
            }
        }
    }
}
