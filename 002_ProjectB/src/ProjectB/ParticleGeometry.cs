/*
 * Builds the vertex and index buffers for up to 160 particle meshes, then fills them every frame
 * with camera-facing or velocity-stretched quads on the thread pool. The constructor gives each
 * mesh its own position, normal, tangent and color buffers, while one index buffer and one
 * texture-coordinate buffer are shared by all meshes. Update cuts the entity list into slices of
 * 40 and hands each slice to one ParticleGeometryProcessor. The processor reads the particle
 * group's arrays, writes quads into its own scratch arrays and sets an event when it is done.
 * Entity index, mesh index and the group range index*100 to index*100+99 all line up.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Threading;

namespace ProjectB
{
    public class ParticleGeometry
    {
        /// <summary>
        /// Four processors times 40 entities per slice equals MaxMeshes, so the slices cover every
        /// mesh.
        /// </summary>
        private const int MaxProcessors = 4;
        private const int ProcessorGroups = 40;

        private const int MaxMeshes = 160;
        private const int ParticlesPerSystem = 100;
        /// <summary>
        /// Each mesh holds 100 quads at 6 indices and 4 vertices per quad, so IndexCount is 600 and
        /// VertexCount is 400 (the MaxMeshes factors cancel).
        /// </summary>
        private const int IndexCount = MaxMeshes * 6 * ParticlesPerSystem / MaxMeshes;
        private const int VertexCount = IndexCount * 4 / 6;

        public System.Collections.Generic.List<MeshEntity> Meshes;

        private ParticleGeometryProcessor[] m_geoProcessors;
        private EventPool m_events;

        public ParticleGeometry(BufferFactory bufferFactory)
        {
            Meshes = new System.Collections.Generic.List<MeshEntity>(MaxMeshes);

            IndexBuffer indexBuf = bufferFactory.CreateIndexBuffer(IndexCount);
            ushort[] indexData = new ushort[IndexCount];
            ushort vertexIndex = 0;

            // Writes two triangles per quad, (v, v+1, v+2) and (v+2, v+3, v), so quad n uses
            // vertices 4n to 4n+3; the largest index, 399, fits in a ushort.
            for (int index = 0; index < IndexCount; )
            {
                indexData[index] = vertexIndex;
                index++;
                indexData[index] = (ushort)(vertexIndex + 1);
                index++;
                indexData[index] = (ushort)(vertexIndex + 2);
                index++;
                indexData[index] = (ushort)(vertexIndex + 2);
                index++;
                indexData[index] = (ushort)(vertexIndex + 3);
                index++;
                indexData[index] = vertexIndex;
                index++;

                vertexIndex += 4;
            }

            indexBuf.SetData<UInt16>(indexData);

            // Every quad gets the same corner UVs, in the order the processor writes its corners,
            // so the UV buffer never changes after construction and can be shared.
            Vector2[] coordData = new Vector2[VertexCount];

            for (int index = 0; index < VertexCount; )
            {
                coordData[index] = new Vector2(0, 0);
                index++;
                coordData[index] = new Vector2(0, 1);
                index++;
                coordData[index] = new Vector2(1, 1);
                index++;
                coordData[index] = new Vector2(1, 0);
                index++;
            }

            VertexBuffer coordBuf = bufferFactory.CreateTexCoordBuffer(VertexCount);
            coordBuf.SetData<Vector2>(coordData);

            var material = new Handle<Material>(0);
            for (int meshIndex = 0; meshIndex < MaxMeshes; meshIndex++)
            {
                var mesh = new Mesh(material);
                // Per-mesh buffers sized for 400 vertices, because positions, normals, tangents
                // and colors differ per mesh.
                mesh.PositionBuffer = bufferFactory.CreatePositionBuffer(VertexCount);
                mesh.NormalBuffer = bufferFactory.CreateNormalBuffer(VertexCount);
                mesh.TangentBuffer = bufferFactory.CreateTangentBuffer(VertexCount);
                mesh.ColorBuffer = bufferFactory.CreateColorBuffer(VertexCount);
                mesh.TexCoordBuffer = coordBuf;
                mesh.IndexBuffer = indexBuf;
                mesh.FinalizeBinding();

                var meshE = new MeshEntity(mesh);
                meshE.ForceAlpha = true;

                Meshes.Add(meshE);
            }

            m_geoProcessors = new ParticleGeometryProcessor[MaxProcessors];
            for (int procIndex = 0; procIndex < MaxProcessors; procIndex++)
            {
                // Scratch arrays belong to one processor, so processors running at the same time
                // never write into the same arrays.
                m_geoProcessors[procIndex] = new ParticleGeometryProcessor(VertexCount);
            }

            m_events = new EventPool();
        }

        public void Update(RunTime runTime, Camera camera, ParticleController particleController)
        {
            int particleCount = particleController.ParticleEntities.Count;

            // Each pass gives one processor the half-open range [startIndex, startIndex+40),
            // clipped to the entity count; 90 entities give slices 0–40, 40–80 and 80–90, and no
            // processor is queued when there are none.
            for (int startIndex = 0, processorIndex = 0; processorIndex < ProcessorGroups && startIndex < particleCount; processorIndex++)
            {
                ParticleGeometryProcessor geoProc = m_geoProcessors[processorIndex];
                geoProc.StartIndex = startIndex;
                startIndex += ProcessorGroups;
                geoProc.EndIndex = MathUtil.Min(startIndex, particleCount);

                // These fields are read on a pool thread, so every one is assigned before the work
                // item is queued.
                geoProc.CameraPosition = camera.Position;
                geoProc.UpVector = Vector3.UnitZ;
                geoProc.Meshes = Meshes;
                geoProc.Entities = particleController.ParticleEntities;
                geoProc.Group = particleController.ParticleGroup;

                // The processor sets this event as its last step; every slice is queued before
                // m_events.Wait is called, so the slices run concurrently.
                m_events.NextEventWait(out geoProc.UpdateEvent);
                ThreadPool.QueueUserWorkItem(geoProc.Update);
            }

            m_events.Wait();
        }

        private class ParticleGeometryProcessor
        {
            public int StartIndex;
            public int EndIndex;

            public Vector3 CameraPosition;
            public Vector3 UpVector;
            public System.Collections.Generic.List<MeshEntity> Meshes;
            public System.Collections.Generic.List<ParticleEntity> Entities;
            public ParticleGroup Group;
            public ManualResetEvent UpdateEvent;

            /// <summary>
            /// Reused for each mesh and each frame; alive particles are packed at the front and
            /// entries past quadCount*4 keep whatever was written before.
            /// </summary>
            private Vector3[] TempVerts;
            private Vector3[] TempNorms;
            private Vector3[] TempTangents;
            private Color[] TempColors;

            public ParticleGeometryProcessor(int count)
            {
                TempVerts = new Vector3[count];
                TempNorms = new Vector3[count];
                TempTangents = new Vector3[count];
                TempColors = new Color[count];
            }

            /// <summary>
            /// Runs on a thread-pool thread and writes only meshes StartIndex up to but not
            /// including EndIndex, reading the group's parallel arrays by particle number.
            /// </summary>
            public void Update(object obj)
            {
                bool[] aliveFlags = Group.Alive;
                Vector3[] positions = Group.Positions;
                Vector2[] sizes = Group.Sizes;
                float[] opacities = Group.Opacities;
                float[] rotations = Group.Rotations;
                Vector3[] velocities = Group.Velocities;

                for (int index = StartIndex; index < EndIndex; index++)
                {
                    ParticleEntity particleEntity = Entities[index];
                    MeshEntity meshEntity = Meshes[index];
                    Mesh mesh = meshEntity.Mesh;
                    bool velAligned = particleEntity.VelocityAligned;

                    if (particleEntity.Active)
                    {
                        mesh.Material = particleEntity.ParticleType.Material;

                        meshEntity.Tint = particleEntity.Tint;
                        meshEntity.Bound = particleEntity.Bound;

                        int quadCount = 0;

                        const float aspectRatio = 1.0f;

                        // Entity index owns group particles index*100 to index*100+99; entity 3
                        // uses 300 to 399.
                        int startIndex = index * ParticlesPerSystem;
                        int endIndex = startIndex + ParticlesPerSystem;
                        for (int vertexIndex = 0, m = startIndex; m < endIndex; m++)
                        {
                            // Dead particles leave no gap, so quad n of the mesh is the n-th alive
                            // particle in the range.
                            if (aliveFlags[m])
                            {
                                int baseIndex = quadCount * 4;
                                quadCount++;

                                Vector3 pos = positions[m];
                                Vector3 offset;
                                offset.X = pos.X - CameraPosition.X;
                                offset.Y = pos.Y - CameraPosition.Y;
                                offset.Z = pos.Z - CameraPosition.Z;

                                float cameraDistanceFade = 1.0f;
                                float velFadeOut = 1.0f;

                                Vector3 up;
                                if (velAligned)
                                {
                                    up = velocities[m];
                                    up.Normalize();

                                    cameraDistanceFade = (offset.X * offset.X) + 
                                                (offset.Y * offset.Y) + 
                                                (offset.Z * offset.Z);
                                    // Squared camera distance times 0.5, capped at 1: a particle 1
                                    // unit away gets 0.5, anything beyond about 1.41 units gets 1.
                                    cameraDistanceFade *= 0.5f;
                                    if (cameraDistanceFade > 1.0f)
                                    {
                                        cameraDistanceFade = 1.0f;
                                    }

                                    offset.Normalize();
                                    // dot becomes the squared cosine between velocity and view
                                    // direction. Above 0.9 the factor is 1 - 10*(dot-0.9)^2, so a
                                    // velocity pointing straight along the view (dot 1) gives 0.9;
                                    // otherwise it is 1.
                                    float dot = (up.X * offset.X) + 
                                                (up.Y * offset.Y) + 
                                                (up.Z * offset.Z);
                                    dot *= dot;

                                    if (dot > 0.9f)
                                    {
                                        dot -= 0.9f;
                                        dot *= dot;
                                        dot = 1.0f - (dot * 10.0f);
                                    }
                                    else
                                    {
                                        dot = 1.0f;
                                    }

                                    velFadeOut = dot * cameraDistanceFade;
                                }
                                else
                                {
                                    // Camera-facing quads: the world up vector (UnitZ) is rotated
                                    // about the view direction by the particle's rotation, in
                                    // radians.
                                    offset.Normalize();
                                    Quaternion rotation;
                                    Quaternion.CreateFromAxisAngle(ref offset, rotations[m], out rotation);

                                    Vector3.Transform(ref UpVector, ref rotation, out up);
                                }

                                // White, with alpha equal to opacity times the fade, which stays 1
                                // for quads that are not velocity-aligned.
                                var color = new Color(
                                    1f,
                                    1f,
                                    1f,
                                    opacities[m] * velFadeOut);
                                TempColors[vertexIndex++] = color;
                                TempColors[vertexIndex++] = color;
                                TempColors[vertexIndex++] = color;
                                TempColors[vertexIndex++] = color;

                                TempNorms[baseIndex + 0] = offset;
                                TempNorms[baseIndex + 1] = offset;
                                TempNorms[baseIndex + 2] = offset;
                                TempNorms[baseIndex + 3] = offset;

                                Vector3 right;
                                Vector3.Cross(ref offset, ref up, out right);
                                right.Normalize();

                                Vector3 pointUp;
                                // Velocity-aligned quads keep the velocity as their long axis;
                                // camera-facing ones rebuild up from right and the view direction
                                // so the axes are perpendicular.
                                if (velAligned)
                                {
                                    pointUp = up;
                                }
                                else
                                {
                                    Vector3.Cross(ref right, ref offset, out pointUp);
                                    pointUp.Normalize();
                                }

                                TempTangents[baseIndex + 0] = right;
                                TempTangents[baseIndex + 1] = right;
                                TempTangents[baseIndex + 2] = right;
                                TempTangents[baseIndex + 3] = right;

                                // Sizes are half-extents: corners sit at pos ± up*Y ± right*X, so
                                // a size of (1, 2) gives a 2 by 4 quad.
                                Vector2 particleSize = sizes[m];
                                particleSize.Y = particleSize.Y * aspectRatio;

                                right.X = right.X * particleSize.X;
                                right.Y = right.Y * particleSize.X;
                                right.Z = right.Z * particleSize.X;

                                pointUp.X = pointUp.X * particleSize.Y;
                                pointUp.Y = pointUp.Y * particleSize.Y;
                                pointUp.Z = pointUp.Z * particleSize.Y;

                                // Corner order +up+right, -up+right, -up-right, +up-right matches
                                // the UVs (0,0), (0,1), (1,1), (1,0) and the index pattern from
                                // the constructor.
                                Vector3 vertex;
                                vertex.X = pos.X + pointUp.X + right.X;
                                vertex.Y = pos.Y + pointUp.Y + right.Y;
                                vertex.Z = pos.Z + pointUp.Z + right.Z;
                                TempVerts[baseIndex + 0] = vertex;

                                vertex.X = pos.X - pointUp.X + right.X;
                                vertex.Y = pos.Y - pointUp.Y + right.Y;
                                vertex.Z = pos.Z - pointUp.Z + right.Z;
                                TempVerts[baseIndex + 1] = vertex;

                                vertex.X = pos.X - pointUp.X - right.X;
                                vertex.Y = pos.Y - pointUp.Y - right.Y;
                                vertex.Z = pos.Z - pointUp.Z - right.Z;
                                TempVerts[baseIndex + 2] = vertex;

                                vertex.X = pos.X + pointUp.X - right.X;
                                vertex.Y = pos.Y + pointUp.Y - right.Y;
                                vertex.Z = pos.Z + pointUp.Z - right.Z;
                                TempVerts[baseIndex + 3] = vertex;
                            }
                        }

                        mesh.Positions = TempVerts;
                        mesh.Normals = TempNorms;
                        mesh.Tangents = TempTangents;
                        mesh.Colors = TempColors;

                        // Two triangles per alive particle: 37 alive particles fill 148 vertices
                        // and give 74 primitives.
                        mesh.PrimitiveCount = quadCount * 2;
                    }
                    else
                    {
                        mesh.PrimitiveCount = 0;
                    }
                }

                // Signals the slice only after all its meshes are written.
                UpdateEvent.Set();
            }
        }
    }
}
