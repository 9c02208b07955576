/*
 * Holds per-draw data for one mesh or prop: material colours merged with the entity tint, blend
 * and cull flags, the squared eye distance, an estimate of on-screen size and a level of detail.
 * The constructors differ in their inputs: meshes, and props given an eye vector, get a size based
 * on distance, while the third prop constructor uses the bound radius directly. Three comparers
 * sort these entities by material ID or by size, and the last one also weighs the blend and cull
 * flags.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public struct RenderEntity
    {
        const float LOD1Size = 0.001f;
        const float MinForeshortenedSize = 0.00005f;

        public bool Cull; // will not contribute to a render list
        public MeshEntity MeshEnt;
        public PropEntity PropEnt;
        public Material Material;
        public int MaterialID; // From RenderState.GetMaterial...
        public Vector4 MatDiffuse;
        public Vector4 MatGlowSpec;
        public bool AlphaBlended;
        public float DistanceFromEyeSquared;
        public float ForeshortenedSize;
        public int LOD; // 0 to n with 0 being detailed

        public RenderEntity(MeshEntity meshEntity, Material material, int matID, ref Vector3 eyeVec, float invFOVSquared, float scaledRadius)
        {
            this.MeshEnt = meshEntity;
            this.PropEnt = null;
            this.Material = material;
            this.MaterialID = matID;

            // Splits the tint into diffuse and glow/spec parts, stores shininess in W of the
            // glow/spec part, then scales the diffuse part component-wise by the material's
            // diffuse.
            MathUtil.HalfTintGlow(ref meshEntity.Tint, out this.MatDiffuse, out this.MatGlowSpec);
            this.MatGlowSpec.W =  material.Shininess;
            this.MatDiffuse = material.Diffuse * this.MatDiffuse;

            // Meshes also blend when ForceAlpha is set, and an alpha near zero culls the mesh
            // outright.
            AlphaBlended = (this.MatDiffuse.W < 1.0f) | meshEntity.ForceAlpha;
            Cull = this.MatDiffuse.W < 0.01f;

            float distanceSq = eyeVec.LengthSquared();
            if (distanceSq < 0)
                distanceSq = 0;
            DistanceFromEyeSquared = distanceSq;
            // Squared radius over squared distance, scaled by invFOVSquared: radius 2 at distance
            // 10 with a factor of 1 gives 0.04. A zero distance gives infinity, or NaN when the
            // radius is also zero; NaN passes no test below, so it ends at LOD 1 and is not
            // culled.
            ForeshortenedSize = scaledRadius * scaledRadius / distanceSq * invFOVSquared;
            // A mesh below 0.00005 is culled, and one above 0.01 (ten times LOD1Size) gets LOD 0,
            // so 0.04 is LOD 0 and exactly 0.01 is LOD 1.
            if (ForeshortenedSize < MinForeshortenedSize)
            {
                Cull = true;
                LOD = 1;
            }
            else if (ForeshortenedSize > LOD1Size * 10.0f)
            {
                LOD = 0;
            }
            else
            {
                LOD = 1;
            }
        }


        public RenderEntity(PropEntity propEntity, Material material, int matID, ref Vector3 eyeVec, float invFOVSquared, float scaledRadius)
        {
            this.MeshEnt = null;
            this.PropEnt = propEntity;
            this.Material = material;
            this.MaterialID = matID;

            MathUtil.HalfTintGlow(ref propEntity.Tint, out this.MatDiffuse, out this.MatGlowSpec);
            this.MatGlowSpec.W = material.Shininess;
            this.MatDiffuse = material.Diffuse * this.MatDiffuse;

            // Props use a cutoff of 0.997 for alpha blending and have no force-alpha flag.
            AlphaBlended = this.MatDiffuse.W < 0.997f;
            Cull = this.MatDiffuse.W < 0.01f;

            float distanceSq = eyeVec.LengthSquared();
            if (distanceSq < 0)
                distanceSq = 0;
            DistanceFromEyeSquared = distanceSq;
            ForeshortenedSize = scaledRadius * scaledRadius / distanceSq * invFOVSquared;
            if (ForeshortenedSize < MinForeshortenedSize)
            {
                Cull = true;
                LOD = 1;
            }
            else if (ForeshortenedSize > LOD1Size)
            {
                LOD = 0;
            }
            else
            {
                LOD = 1;
            }
        }

        /// <summary>
        /// Without an eye vector, the distance is fixed at 1 and the size is the bound radius, so
        /// these props are never culled for size; only an alpha near zero culls them.
        /// </summary>
        public RenderEntity(PropEntity propEntity, Material material, int matID)
        {
            this.MeshEnt = null;
            this.PropEnt = propEntity;
            this.Material = material;
            this.MaterialID = matID;

            MathUtil.HalfTintGlow(ref propEntity.Tint, out this.MatDiffuse, out this.MatGlowSpec);
            this.MatGlowSpec.W = material.Shininess;
            this.MatDiffuse = material.Diffuse * this.MatDiffuse;

            AlphaBlended = this.MatDiffuse.W < 0.997f;
            Cull = this.MatDiffuse.W < 0.01f;

            DistanceFromEyeSquared = 1.0f;
                
            ForeshortenedSize = propEntity.Bound.Radius;
            if (ForeshortenedSize > LOD1Size)
            {
                LOD = 0;
            }
            else
            {
                LOD = 1;
            }
        }
    }

    public class RenderEntityComparer
               : IComparer<RenderEntity>
    {
        /// <summary>
        /// Orders by ascending MaterialID and returns 0 for equal IDs, so a sort groups entities
        /// that share a material.
        /// </summary>
        public int Compare(RenderEntity x, RenderEntity y)
        {
            int comp = 0;
            
            if (x.MaterialID > y.MaterialID)
                comp = 1;
            else if (x.MaterialID < y.MaterialID)
                comp = -1;

            return comp;
        }
    }

    public class RenderEntitySizeComparer
               : IComparer<RenderEntity>
    {
        /// <summary>
        /// Puts larger sizes first: it returns -1 only when x is strictly larger, and 1 otherwise,
        /// including for equal sizes.
        /// </summary>
        public int Compare(RenderEntity x, RenderEntity y)
        {
            int comp = 1;

            if (x.ForeshortenedSize - y.ForeshortenedSize > 0.0f)
                comp = -1;

            return comp;
        }
    }

    public class RenderEntitySizeAlphaComparer
               : IComparer<RenderEntity>
    {
        /// <summary>
        /// Like the size comparer, but x goes first only when it is larger and it is neither a
        /// blended entity compared with an opaque one nor a culled entity compared with one that is
        /// not culled.
        /// </summary>
        public int Compare(RenderEntity x, RenderEntity y)
        {
            int comp = 1;

            if (x.ForeshortenedSize - y.ForeshortenedSize > 0.0f)
                if (!x.AlphaBlended || y.AlphaBlended)
                    if (!x.Cull || y.Cull)
                        comp = -1;

            return comp;
        }
    }
}
