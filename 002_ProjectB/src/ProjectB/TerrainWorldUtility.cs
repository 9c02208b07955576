/*
 * Links terrain colors to palette types and stamps props onto the terrain's color and lock data.
 * GetPaletteType picks the palette vector that best matches a color. The prop methods call
 * Terrain.LockAndColor or SetLocks around a prop's position and bound radius, and the single-prop
 * ones then refresh the given TerrainGeometry.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class TerrainWorldUtility
    {
        public static Terrain.TerrainPalette GetPaletteType(Terrain terrain, Vector3 position, out bool underWater)
        {
            Color color = terrain.GetNearestColor(position.X, position.Y);

            // Compares the smoothed ground height with 10, the terrain's water height.
            underWater = terrain.GetSmoothHeight(position) < 10;

            return GetPaletteType(color);
        }

        /// <summary>
        /// Each dot product is alpha plus one channel (none for rock), so the largest of red, green
        /// and blue wins; rock wins only when all three are zero, and ties keep the earlier type.
        /// (0.2, 0.5, 0.1) gives grass.
        /// </summary>
        public static Terrain.TerrainPalette GetPaletteType(Color color)
        {
            var col = color.ToVector4();
            
            var bestMatch = Vector4.Dot(col, Terrain.TerrainPaletteRock);
            Terrain.TerrainPalette type = Terrain.TerrainPalette.Rock;

            float d = Vector4.Dot(col, Terrain.TerrainPaletteDirt);
            if (bestMatch < d)
            {
                bestMatch = d;
                type = Terrain.TerrainPalette.Dirt;
            }

            d = Vector4.Dot(col, Terrain.TerrainPaletteGrass);
            if (bestMatch < d)
            {
                bestMatch = d;
                type = Terrain.TerrainPalette.Grass;
            }

            d = Vector4.Dot(col, Terrain.TerrainPaletteSnow);
            if (bestMatch < d)
            {
                bestMatch = d;
                type = Terrain.TerrainPalette.Snow;
            }

            return type;
        }

        public static void PropLockAndColor(Terrain terrain, TerrainGeometry terrainGeo, PropEntity propEntity)
        {
            Vector3 pos = propEntity.Spatial.Position;
            float r = propEntity.Bound.Radius;

            // Bigger props get a lower target: radius 1 gives 0.7, any radius from 3.25 up gives
            // 0.25.
            float strength = 0.9f - MathUtil.Min(0.65f, r * 0.2f);

            var packedTypes = new Vector4(0, 0, 0, strength);
            // Intensity is zero in x, y and z, so only the alpha channel is blended toward
            // strength; the lock argument 0 leaves lock counts alone.
            var packedStrengths = new Vector4(0, 0, 0, 0.9f);
            terrain.LockAndColor(pos.X, pos.Y, r, 1, 0, ref packedTypes, ref packedStrengths);
            terrainGeo.Update(terrain, pos);
        }

        public static void PropDeleteUnlock(Terrain terrain, TerrainGeometry terrainGeo, PropEntity propEntity)
        {
            Vector3 pos = propEntity.Spatial.Position;
            float r = propEntity.Bound.Radius;

            // Adds -1 to each lock count in the radius, undoing the +1 that PropsLockAndColor
            // adds.
            terrain.SetLocks(pos.X, pos.Y, r, 1, -1);
            terrainGeo.Update(terrain, pos);
        }

        public static void PropsLockAndColor(Terrain terrain, List<PropEntity> propEntities)
        {
            for (int propIndex = 0, propCount = propEntities.Count; propIndex < propCount; propIndex++)
            {
                PropEntity prop = propEntities[propIndex];

                Vector3 pos = prop.Spatial.Position;
                float r = prop.Bound.Radius;

                float strength = 0.9f - MathUtil.Min(0.65f, r * 0.2f);

                var packedTypes = new Vector4(0, 0, 0, strength);
                var packedStrengths = new Vector4(0, 0, 0, 0.9f);
                terrain.LockAndColor(pos.X, pos.Y, r, 1, 1, ref packedTypes, ref packedStrengths);
            }
        }

        public static void LockAndColorAll(Terrain terrain, TerrainGeometry terrainGeo, List<PropEntity> propEntities)
        {
            // Locks are counts, so they are cleared first; otherwise each call would add another
            // lock per prop.
            terrain.ClearLocks();
            PropsLockAndColor(terrain, propEntities);
            terrainGeo.Update(terrain);
        }
    }
}
