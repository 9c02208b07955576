using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

// This provides terrain for the game. It handles all subdivision of the terrain across the game.
namespace ProjectB
{
    /// <summary>
    /// Holds a square 257 x 257 grid of heights, normals, colours, lock counts and a fixed noise
    /// field, indexed i + j * TERRAINVWIDTH with i along world X and j along world Y.
    /// </summary>
    public class Terrain
    {
        public enum TerrainPalette
        {
            Rock,
            Dirt,
            Grass,
            Snow,
            Water,
            MAX
        };

        // Terrain vertices are 4 meters apart.
        public const int		GRIDHEIGHT = 4;
        public const int		GRIDWIDTH = 4;
        public const int		CHUNKWIDTH = 64;
        /// <summary>
        /// 64 * 4 + 1 = 257 vertices per side, bounding 256 cells. Several loops rely on width and
        /// height being equal.
        /// </summary>
        public const int		TERRAINVWIDTH = CHUNKWIDTH * GRIDWIDTH + 1;
        public const int		TERRAINVHEIGHT = CHUNKWIDTH * GRIDWIDTH + 1;
		private const int		TERRAINVERTCOUNT = TERRAINVWIDTH * TERRAINVHEIGHT;
        public const float	    TERRAINSCALE = 4.0f;
        public const float      TERRAINSCALEINV = 1.0f / TERRAINSCALE;
        public const float      CHUNKWIDTHF = (float)(CHUNKWIDTH * GRIDWIDTH);
        /// <summary>
        /// 256 cells * 4 world units = 1024, so the grid spans -512 to 512 on X and Y.
        /// </summary>
        public const float      TERRAINWIDTHF = (float)(CHUNKWIDTH * GRIDWIDTH) * TERRAINSCALE;
        public const float      TERRAINHWIDTHF = TERRAINWIDTHF * 0.5f;
        public const float      TERRAINHEIGHTF = (float)(CHUNKWIDTH * GRIDHEIGHT) * TERRAINSCALE;
        private const float		TERRAINSTARTX = -TERRAINHWIDTHF;
        private const float		TERRAINSTARTY = -TERRAINHWIDTHF;
        private const float		TERRAINENDX = TERRAINHWIDTHF;
        private const float		TERRAINENDY = TERRAINHWIDTHF;
        private const float		HEIGHTDELTA = 16.0f;
        private const float		HEIGHTDELTAINV = 1.0f / HEIGHTDELTA;
        public const int		MAXALTERDISTANCE = 32;
        public const float      MAXALTERDISTANCEF = (float)MAXALTERDISTANCE * TERRAINSCALE;
        /// <summary>
        /// 16 * 32 = 512. CalculateColors starts its upper colour band at 40% of this, 204.8.
        /// </summary>
        public const float      MAXHEIGHT = HEIGHTDELTA * MAXALTERDISTANCE;
		private const float		STARTHEIGHT = 12.0f;
		private const float 	WATERHEIGHT = 10.0f;
		private const float		BEACHHEIGHT = 12.0f;
        private const int		LASTROW = TERRAINVERTCOUNT - TERRAINVWIDTH;

        /// <summary>
        /// -(257 &gt;&gt; 1) * 4 = -512 is the world position of vertex 0. Vertex i lies at -512 +
        /// 4i, so i = 256 lies at 512.
        /// </summary>
        public static readonly Vector3 TerrainOffset = new Vector3(-(TERRAINVWIDTH >> 1), -(TERRAINVHEIGHT >> 1), 0.0f) * TERRAINSCALE;
        /// <summary>
        /// Heights are stored in world units, so Z has a scale of 1 and the height conversions
        /// below leave values unchanged.
        /// </summary>
        public static readonly Vector3 TerrainSpatialScale = new Vector3(TERRAINSCALE, TERRAINSCALE, 1.0f);
        public static readonly Vector3 TerrainSpatialScaleInv = new Vector3(TERRAINSCALEINV, TERRAINSCALEINV, 1.0f);

        // Used when using palettes for colouring
        public static readonly Vector4 TerrainPaletteRock = new Vector4(0, 0, 0, 1);
        /// <summary>
        /// Each non-rock palette entry drives one channel (dirt red, grass green, snow blue). Rock
        /// is zero on all three, and alpha is 1 for all.
        /// </summary>
        public static readonly Vector4 TerrainPaletteDirt = new Vector4(1, 0, 0, 1);
        public static readonly Vector4 TerrainPaletteGrass = new Vector4(0, 1, 0, 1);
        public static readonly Vector4 TerrainPaletteSnow = new Vector4(0, 0, 1, 1);

        // Height buffer.
        float[] m_heights;
        Vector3[] m_normals;
        Color[] m_colors;                                               // This is the RGBA terror byte/color map we use for texturing the terrain.
        /// <summary>
        /// These are lock counts: a vertex is locked while its count is above zero. Counts add up,
        /// so each lock needs a matching negative call to undo it.
        /// </summary>
        int[] m_locked;
        float[] m_perlinNoise;											// This is the base texture of the world for altering the terrain with.

		EventPool m_events;

        // This is the public interface for TerrainData
        public Terrain(GameManager game, ref TerrainData data)
        {
            // The arrays are copied, so later edits here do not reach data. They must hold
            // TERRAINVERTCOUNT entries, because all indexing assumes a 257 x 257 grid.
            m_heights = new float[data.Heights.Length];                                  // we can now calculate the whole world at the same time!
            data.Heights.CopyTo(m_heights, 0);          
            m_normals = new Vector3[data.Normals.Length];                                // we can now calculate the whole world at the same time!
            data.Normals.CopyTo(m_normals, 0);
            m_colors = new Color[data.Colors.Length];                                   // This is the world's colour/type information.
            data.Colors.CopyTo(m_colors, 0);

            m_locked = new int[data.Heights.Length];

            m_perlinNoise = new float[TERRAINVERTCOUNT];

            // OKAY! this is run not in generate new terrain, as it is a base texture for all types of terrain.
            // Just the terrain will be altered in appearance to look less tiled.
            int currIdx = 0;
            // Samples the noise over about 0 to 20 on each axis. The field depends only on
            // constants, so both constructors build the same one; keep the two loops alike.
            float iIter = 20.0f / TERRAINVHEIGHT;
            float jIter = 20.0f / TERRAINVWIDTH;
            float iPos = 0;
            for (int i = 0; i < TERRAINVHEIGHT; i++)
            {
                float jPos = 0;
                for (int j = 0; j < TERRAINVWIDTH; j++)
                {
                    m_perlinNoise[currIdx] = MathUtil.Perlin(iPos, jPos);
                    currIdx++;
                    jPos += jIter;
                }
                iPos += iIter;
            }

			m_events = new EventPool();
        }


        // This sets up general things about the terrain.
        public Terrain()
        {
            // Heights stay zero until GenerateNewTerrain or ImportData fills them.
            m_perlinNoise = new float[TERRAINVERTCOUNT];

            // OKAY! this is run not in generate new terrain, as it is a base texture for all types of terrain.
            // Just the terrain will be altered in appearance to look less tiled.
            int currIdx = 0;
            float iIter = 20.0f / TERRAINVHEIGHT;
            float jIter = 20.0f / TERRAINVWIDTH;
            float iPos = 0;
            for (int i = 0; i < TERRAINVHEIGHT; i++)
            {
                float jPos = 0;
                for (int j = 0; j < TERRAINVWIDTH; j++)
                {
                    m_perlinNoise[currIdx] = MathUtil.Perlin(iPos, jPos);
                    currIdx++;
                    jPos += jIter;
                }
                iPos += iIter;
            }

            // Heights
            m_locked = new int[TERRAINVERTCOUNT];                                 // 257 x 257 lock counts. These explicity define the heights that can not be altered.
            m_heights = new float[TERRAINVERTCOUNT];                              // 257 x 257 heights.
            m_normals = new Vector3[TERRAINVERTCOUNT];                            // this is also a 257 x 257
            m_colors = new Color[TERRAINVERTCOUNT];                               // This is the world's colour/type information.

			m_events = new EventPool();
		}

        //------------
        // ClearLocks
        // Sets all the locks to zero. Used to wipe collisions from a predefined terrain.
        public void ClearLocks()
        {
            for (int i = 0; i < TERRAINVERTCOUNT; i++)                      // unlock all heights
            {
                m_locked[i] = 0;
            }
        }

        //------------
        // GenerateNewTerrain()
        // Generates a whole component for the terrain on all the arrays.
        public void GenerateNewTerrain()
        {
            ClearLocks();                                                   // Start fresh.

            MathUtil.SeedChain chain = new MathUtil.SeedChain(1);

            // Set water level, then start subterrain.
            int currIdx;
            for (currIdx = 0; currIdx < TERRAINVERTCOUNT; currIdx++)
            {
                // A noise value of 0.5 gives exactly WATERHEIGHT; each 0.1 above that lowers the
                // point by 2 units.
                m_heights[currIdx] = WATERHEIGHT - (m_perlinNoise[currIdx] - 0.5f) * 20.0f;

            }

            // Next, do subterrain.
            float iIter = 1.0f / TERRAINVWIDTH;
            float jIter = 1.0f / TERRAINVHEIGHT;
            for (int i = 0; i < TERRAINVHEIGHT; i++)
            {
                for(int j = 0; j < TERRAINVWIDTH; j++)
                {
                    // tempI and tempJ run from -1 to about 1, so v is the offset from the grid
                    // centre in half-widths. The swapped i/j in the index below only gives the
                    // same result because the grid is square.
                    float tempI = (i * 2 - TERRAINVHEIGHT) * iIter;
                    float tempJ = (j * 2 - TERRAINVWIDTH) * jIter;
                    Vector2 v = new Vector2(tempI, tempJ);
                    
                    // (1 - 0.7d)^4 falls from 1 at the centre to about 0.0081 at an edge midpoint
                    // (d = 1) and near 0 at a corner. Heights therefore blend from their noise
                    // value down to -50 towards the edges, shaping an island.
                    float percent = 1.0f - v.Length() * 0.7f;
                    percent = percent * percent;
                    percent = percent * percent;
                    m_heights[i + j * TERRAINVWIDTH] = m_heights[i + j * TERRAINVWIDTH] * percent - 50.0f * (1.0f - percent);
                }
            }

            // The outer rows and columns lie outside CalculateNormals' range, so they keep this
            // straight-up normal.
            for (int i = 0; i < TERRAINVERTCOUNT; i++)
            {
                m_normals[i] = new Vector3(0, 0, 1);
            }
            CalculateNormals();
            
            // Generate perlin colour data. We will never change this map, only lock it against changing if a
            // user adds terrain to it.
            for (int i = 0; i < TERRAINVERTCOUNT; i++)
            {
                // Red reads the noise in reverse index order so it does not follow blue. A Color
                // built from three floats is fully opaque.
                m_colors[i] = new Color((1.0f - m_perlinNoise[TERRAINVERTCOUNT - 1 - i]) * 0.5f,
                   0.0f,
                   m_perlinNoise[i]);
            }
        }

        // This is for importing or exporting data.
        public void ImportData(ref TerrainData data)
        {
            // Arrays are reallocated only when the size changes; otherwise they are overwritten in
            // place, so references taken from Heights, Normals or Colors stay valid. Locks and
            // noise are left as they are.
            if (m_heights.Length != data.Heights.Length)
            {
                m_heights = new float[data.Heights.Length];
            }
            data.Heights.CopyTo(m_heights, 0);

            if (m_normals.Length != data.Normals.Length)
            {
                m_normals = new Vector3[data.Normals.Length];
            }
            data.Normals.CopyTo(m_normals, 0);

            if (m_colors.Length != data.Colors.Length)
            {
                m_colors = new Color[data.Colors.Length];
            }
            data.Colors.CopyTo(m_colors, 0);
        }

        public void ExportData(ref TerrainData data)
        {
            // A caller's array is reused when it is long enough; entries past this terrain's
            // length are left untouched.
            if (data.Heights == null || data.Heights.Length < m_heights.Length)
            {
                data.Heights = new float[m_heights.Length];
            }
            m_heights.CopyTo(data.Heights, 0);

            if (data.Normals == null || data.Normals.Length < m_normals.Length)
            {
                data.Normals = new Vector3[m_normals.Length];
            }
            m_normals.CopyTo(data.Normals, 0);

            if (data.Colors == null || data.Colors.Length < m_colors.Length)
            {
                data.Colors = new Color[m_colors.Length];
            }
            m_colors.CopyTo(data.Colors, 0);
        }


        /// <summary>
        /// These return the live arrays, not copies. Writing to them changes the terrain without
        /// recomputing normals or colours.
        /// </summary>
        public float[] Heights { get { return m_heights; } }
        public Vector3[] Normals { get { return m_normals; } }
        public Color[] Colors { get { return m_colors; } }
        public int[] LockedVerts { get { return m_locked; } }

        //------------
        // CalculatNormals
        // Calculatesthe normals for the entire terrain.
        public void CalculateNormals()
        {
            // Rows and columns 0 and 256 are skipped because every vertex needs all eight
            // neighbours.
            CalculateNormals(1, TERRAINVWIDTH-2, 1, TERRAINVHEIGHT-2);
        }
        //------------
        // Avoids doing the whole terrain on alteration
        public void CalculateNormals(int i, int j, int alterRadius)
        {
            // Clamped to 1..255 for the same reason.
            int minI = MathUtil.Clamp(i - alterRadius, 1, TERRAINVWIDTH - 2);
            int maxI = MathUtil.Clamp(i + alterRadius, 1, TERRAINVWIDTH - 2);
            int minJ = MathUtil.Clamp(j - alterRadius, 1, TERRAINVHEIGHT - 2);
            int maxJ = MathUtil.Clamp(j + alterRadius, 1, TERRAINVHEIGHT - 2);

            CalculateNormals(minI, maxI, minJ, maxJ);
        }
        public void CalculateNormals(int minI, int maxI, int minJ, int maxJ)
        {
            for (int j = minJ; j <= maxJ; j++)
            {
                int rowIdxP1 = j + 1;
                int rowIdxM1 = j - 1;
                for (int i = minI; i <= maxI; i++)
                {
                    int colIdxM1 = i - 1;
                    int colIdxP1 = i + 1;

                    // Here we're getting the eight neighbouring points of the grid relative to the height of the
                    // instance (centerHeight), then summing the normals of the triangles fanning around it.
                    float centerHeight = GetHeight(i, j);
                    // X and Y are in grid steps of 1, so height differences are divided by the
                    // 4-unit spacing to keep slopes in the same units. Each cross of consecutive
                    // neighbours points up, e.g. (1,1,0) x (-1,1,0) = (0,0,2) on flat ground.
                    Vector3 topRight = new Vector3(1.0f, 1.0f, (GetHeight(colIdxP1, rowIdxP1) - centerHeight) * TERRAINSCALEINV);
                    Vector3 topLeft = new Vector3(-1.0f, 1.0f, (GetHeight(colIdxM1, rowIdxP1) - centerHeight) * TERRAINSCALEINV);
                    Vector3 normal = Vector3.Cross(topRight, topLeft);

                    Vector3 bottomLeft = new Vector3(-1.0f, -1.0f, (GetHeight(colIdxM1, rowIdxM1) - centerHeight) * TERRAINSCALEINV);
                    normal += Vector3.Cross(topLeft, bottomLeft);

                    Vector3 bottomRight = new Vector3(1.0f, -1.0f, (GetHeight(colIdxP1, rowIdxM1) - centerHeight) * TERRAINSCALEINV);
                    normal += Vector3.Cross(bottomLeft, bottomRight);

                    normal += Vector3.Cross(bottomRight, topRight);

                    // Diagonal neighbours are about 1.41 steps away, so their four triangles count
                    // for 0.7 against the four axis-aligned ones.
                    normal *= 0.7f;

                    Vector3 top = new Vector3(0.0f, 1.0f, (GetHeight(i, rowIdxP1) - centerHeight) * TERRAINSCALEINV);
                    Vector3 left = new Vector3(-1.0f, 0.0f, (GetHeight(colIdxM1, j) - centerHeight) * TERRAINSCALEINV);
                    normal += Vector3.Cross(top, left);

                    Vector3 bottom = new Vector3(0.0f, -1.0f, (GetHeight(i, rowIdxM1) - centerHeight) * TERRAINSCALEINV);
                    normal += Vector3.Cross(left, bottom);

                    Vector3 right = new Vector3(1.0f, 0.0f, (GetHeight(colIdxP1, j) - centerHeight) * TERRAINSCALEINV);
                    normal += Vector3.Cross(bottom, right);

                    normal += Vector3.Cross(right, top);
                    normal.Normalize();
                    m_normals[i + j * TERRAINVWIDTH] = normal;
                }
            }
        }


        //------------
        // Height get methods.
        // Gets the height
        private float GetHeight(int i, int j)
        {
            return m_heights[i + TERRAINVWIDTH * j];
        }

        private float GetHeight(int idx)
        {
            return m_heights[idx];
        }

        //------------
        // Normal get methods.
        // Gets the Normal at the location.
        private Vector3 GetNormal(int i, int j)
        {
            return m_normals[i + TERRAINVWIDTH * j];
        }

        private Vector3 GetNormal(int idx)
        {
            return m_normals[idx];
        }

        //------------
        // Colour get methods.
        // Gets the Colour at the location.
        private Color GetColor(int i, int j)
        {
            return m_colors[i + TERRAINVWIDTH * j];
        }

        private Color GetColor(int idx)
        {
            return m_colors[idx];
        }

        // Gets the closest index to a point
        private int GetIndex(float x, float y)
        {
            // Truncates, so it picks the lower-left vertex of the cell, where GetNearestIndex
            // rounds.
            int i = MathUtil.Clamp((int)((x - TerrainOffset.X) * TERRAINSCALEINV), 0, TERRAINVWIDTH - 1);
            int j = MathUtil.Clamp((int)((y - TerrainOffset.Y) * TERRAINSCALEINV), 0, TERRAINVWIDTH - 1);
            return i + j * TERRAINVWIDTH;
        }

        // Get the nearest index
        private int GetNearestIndex(float x, float y)
        {
            int i = GetNearestI(x);
            int j = GetNearestJ(y);
            return i + j * TERRAINVWIDTH;
        }

        // This is the nearest index method for nearest color for use with the backhoe.
        public Color GetNearestColor(float x, float y)
        {
            return GetColor(GetNearestIndex(x, y));
        }

        // This is used to get a nearest index height.
        public float GetNearestHeight(float x, float y)
        {
            return GetHeight(GetNearestIndex(x, y));
        }

        //------------
        // GetSmoothHeight(x, y)
        // Gets the height at any position x, y, smoothed out based on the grid. Used to position objects.
        // x, y must be positive, and within range of the terrain, else it rounds them to that range.
        public float GetSmoothHeight(Vector3 position)
        {
            return GetSmoothHeight(position.X, position.Y);
        }

        public float GetSmoothHeight(float x, float y)
        {
            // Converts to grid units. Here j is the column (X) and i the row (Y), the reverse of
            // the names used elsewhere.
            x = (x - TerrainOffset.X) * TERRAINSCALEINV;
            y = (y - TerrainOffset.Y) * TERRAINSCALEINV;

            // Only the cell is clamped, not dj and di, so points outside the grid extrapolate the
            // edge cell's plane. ClampToTerrain clamps x and y first.
            int j = MathUtil.Clamp((int)x, 0, TERRAINVWIDTH - 2);
            int jP1 = j + 1;
            int i = MathUtil.Clamp((int)y, 0, TERRAINVHEIGHT - 2);
            int iP1 = i + 1;

            // offsets:
            float dj = x - j;
            float di = y - i;

            float height;
            // The cell is split along the diagonal from (j+1, i) to (j, i+1). E.g. dj = di = 0.25
            // lies in the lower triangle: h(j,i) + 0.25 * (h(j+1,i) - h(j,i)) + 0.25 * (h(j,i+1) -
            // h(j,i)).
            if(dj < 1 - di)
            {
                float alpha = GetHeight(j, i);
                height = alpha + dj * ( GetHeight(jP1, i) - alpha ) + di * ( GetHeight(j, iP1) - alpha );
            } else {
                float alpha = GetHeight(jP1, iP1);
                height = alpha + (1 - dj) * ( GetHeight(j, iP1) - alpha) + (1 - di) * ( GetHeight(jP1, i) - alpha );
            }

            return height;
        }

        //------------
        // IsLocked
        // Returns true is the array position is locked.
        public bool GetLocked(float x, float y)
        {
            int idx = GetNearestIndex(x, y);
            return (m_locked[idx] > 0);
        }

        //------------
        // ClampToTerrain
        // Both in and out need to be Vector3's, if only the X and Y coords are clamped, then
        // the Z coord will be set to the smooth height of the world.
        // This matters on how the code downstream works, we assume here that X and Y are
        // strictly within the arena, and thus the Z value may be considered valid from a 
        // physics standpoint.
        public void ClampToTerrain(ref Vector3 vec, out Vector3 vecOut)
        {
            // -512..512 in world units matches grid 0..256.
            float x = MathUtil.Clamp(vec.X, TERRAINSTARTX, TERRAINENDX);
            float y = MathUtil.Clamp(vec.Y, TERRAINSTARTY, TERRAINENDY);
            vecOut = new Vector3(x, y, GetSmoothHeight(x, y));
        }

        //------------
        // GetSmoothNormal(x, y)
        // Gets the normal at any position x, y, smoothed out based on the grid. Used to position objects.
        // x, y must be positive, and within range of the terrain, else it rounds them to that range.
        public Vector3 GetSmoothNormal(Vector3 position)
        {
            return GetSmoothNormal(position.X, position.Y);
        }
        public Vector3 GetSmoothNormal(float x, float y)
        {
            x = (x - TerrainOffset.X) * TERRAINSCALEINV;
            y = (y - TerrainOffset.Y) * TERRAINSCALEINV;

            int j = MathUtil.Clamp((int)x, 0, TERRAINVWIDTH - 2);
            int jP1 = j + 1;
            int i = MathUtil.Clamp((int)y, 0, TERRAINVHEIGHT - 2);
            int iP1 = i + 1;

            // offsets:
            float dj = x - j;
            float di = y - i;
            // Bilinear blend of the four corner normals, renormalized. Like GetSmoothHeight, it
            // extrapolates outside the grid.
            Vector3 vec1 = (1.0f - dj) * GetNormal(j, iP1);
            vec1 = dj * GetNormal(jP1, iP1) + vec1;
            vec1 = di*vec1;
            Vector3 vec2 = (1.0f - dj) * GetNormal(j, i);
            vec2 = dj * GetNormal(jP1, i) + vec2;
            vec2 = (1.0f - di) * vec2;
            Vector3 vecret = vec1 + vec2;
            vecret.Normalize();
            return vecret;
        }

        // Gets the nearist I value for a given world x
        public static int GetNearestI(float x)
        {
            // Adding 0.5 before truncating rounds to the nearest vertex; e.g. x = -506 gives 6 / 4
            // + 0.5 = 2, so i = 2.
            return MathUtil.Clamp((int)(0.5f + (x - TerrainOffset.X) * TerrainSpatialScaleInv.X),
                                            0, TERRAINVWIDTH - 1);
        }

        // Gets the nearist J value for a given world y
        public static int GetNearestJ(float y)
        {
            return MathUtil.Clamp((int)(0.5f + (y - TerrainOffset.Y) * TerrainSpatialScaleInv.Y),
                                            0, TERRAINVHEIGHT - 1);
        }

        //------------
        // AlterClosestHeight
        // Alters the nearest height to the point given to the value given.
        public void AlterClosestHeight(float x, float y, float value, float dipBelowHeight)
        {
            int i = GetNearestI(x);
            int j = GetNearestJ(y);
            value *= TerrainSpatialScaleInv.Z;
            int idx = j * TERRAINVWIDTH + i;

            // then from here, since we only need to propagate out the change,
            // lets check the area to avoid doing the calc when we don't need to

            float currHeight = m_heights[idx];
            float newHeight = currHeight + value;

            // A locked vertex may still change when the result goes below dipBelowHeight.
            if (m_locked[idx] <= 0 || newHeight < dipBelowHeight)
            {
                m_heights[idx] = newHeight;

                // Now, lets propagate around our new heights.
                PropagateAll(i, j);
            }
        }

        //------------
        // SetSplineHeight
        // Places a spline down on the terrain, Does not follow ice as the Groups Method does.
        // Very useful for creating a drivable environment, this is mostly a once off tool.
        // earth is not aware of height, it is aware of world positions x, y, z.
        // splines by nature cannot account for all possiblit variables (unpredictable terrain)
        // This will do its best.
        public void SetSplineHeight(ref Vector3 prevPos, ref Vector3 firstPos, ref Vector3 secondPos, ref Vector3 nextPos,
                                        float roundOffHeight, float dipBelowHeight, bool ignoreLock)
        {
            Vector3 toSecond = secondPos - firstPos;
            // step counts grid spacings along the chord, so stepInv = 1 / chord length: about one
            // sample per world unit, four per cell. E.g. a 40-unit chord gives step 10, stepInv
            // 0.025 and 41 samples.
            float step = toSecond.Length() * TERRAINSCALEINV;     // number of steps down the terrain
            float stepInv = TERRAINSCALEINV / step;

            // set up our offsets we will use for rounded corners.
            bool horz = MathUtil.Abs(toSecond.X) > MathUtil.Abs(toSecond.Y);
            // Side vertices sit across the dominant direction: a mostly-X segment widens along j
            // (Y), and a mostly-Y one along i.
            int tX = 0;
            int tY = 0;
            if (horz)
            {
                tX = 1;
            }
            else
            {
                tY = 1;
            }

            // Height change per grid step between the two control points, always zero or negative.
            // It is added to the centre line, and roundOffHeight is lowered by it for the side
            // vertices.
            float percent = -MathUtil.Abs(firstPos.Z - secondPos.Z) / step;
            roundOffHeight += percent;

            int oldI = -1;
            int oldJ = -1;
            for (float iter = 0; iter <= 1.0f; iter += stepInv)
            {
                Vector3 pos;
                Vector3.CatmullRom(ref prevPos, ref firstPos, ref secondPos, ref nextPos, iter, out pos);

                int i = MathUtil.Clamp((int)(0.5f + (pos.X - TerrainOffset.X) * TerrainSpatialScaleInv.X),
                                            0, TERRAINVWIDTH - 1);
                int j = MathUtil.Clamp((int)(0.5f + (pos.Y - TerrainOffset.Y) * TerrainSpatialScaleInv.Y),
                                            0, TERRAINVHEIGHT - 1);

                bool iNotSame = i != oldI;
                bool jNotSame = j != oldJ;

                // Several samples land on the same vertex; only the first sample there writes.
                if (iNotSame || jNotSame)
                {
                    float height = pos.Z * TerrainSpatialScaleInv.Z;

                    int i2 = MathUtil.Clamp(i + tY, 0, TERRAINVWIDTH - 1);
                    int j2 = MathUtil.Clamp(j + tX, 0, TERRAINVHEIGHT - 1);
                    int i1 = MathUtil.Clamp(i - tY, 0, TERRAINVWIDTH - 1);
                    int j1 = MathUtil.Clamp(j - tX, 0, TERRAINVHEIGHT - 1);

                    int idx = i + j * TERRAINVWIDTH;
                    // Writes when the path lies above dipBelowHeight, or when it would cut into
                    // higher ground.
                    if (height > dipBelowHeight || m_heights[idx] > height)
                    {
                        if (ignoreLock || m_locked[idx] <= 0)
                        {
                            m_heights[idx] = height + percent;
                        }
                        idx = i2 + j2 * TERRAINVWIDTH;
                        if (ignoreLock || m_locked[idx] <= 0)
                        {
                            m_heights[idx] = height + roundOffHeight;
                        }
                        idx = i1 + j1 * TERRAINVWIDTH;
                        if (ignoreLock || m_locked[idx] <= 0)
                        {
                            m_heights[idx] = height + roundOffHeight;
                        }
                    }

                    oldI = i;
                    oldJ = j;
                }
            }

            // Only the last vertex the path visited is propagated, from its current height.
            if (oldI != -1 && oldJ != -1)
            {
                // Now, lets propagate around our new heights.
                PropagateAll(oldI, oldJ);
            }
        }

        //------------
        // GroupSetHeight
        // Sets the closest terrain position to the given height, as well as the 
        // rest of terrain squares we contain to the height.
        public void SetGroupHeight(float x, float y, float height, float roundness, float dipBelowHeight)
        {
            // Truncation picks one cell, and all four of its corners are set.
            int i0 = MathUtil.Clamp((int)((x - TerrainOffset.X) * TERRAINSCALEINV), 0, TERRAINVWIDTH - 1);
            int j0 = MathUtil.Clamp((int)((y - TerrainOffset.Y) * TERRAINSCALEINV), 0, TERRAINVHEIGHT - 1);

            int i1 = MathUtil.Min(TERRAINVWIDTH - 1, i0 + 1);
            int j1 = MathUtil.Min(TERRAINVHEIGHT - 1, j0 + 1);

            height *= TerrainSpatialScaleInv.Z;

            int idx = i0 + j0 * TERRAINVWIDTH;
            // Here a locked vertex may change only when both its current height and the new one
            // are below dipBelowHeight. This is stricter than AlterClosestHeight.
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height;
            }
            idx = i0 + j1 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height;
            }
            idx = i1 + j1 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height;
            }
            idx = i1 + j0 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height;
            }

            PropagateAll(i0, j0);
        }

        // This is the close equivelant to the closest height method, but instead sets all heights.
        public void SetNearestGroupHeight(float x, float y, float height, float roundness, float dipBelowHeight)
        {
            int iCentre = GetNearestI(x);
            int jCentre = GetNearestJ(y);

            // Covers a 3 x 3 block around the nearest vertex; 256 is TERRAINVWIDTH - 1. At the
            // border, clamping folds neighbours onto the centre row or column, so those vertices
            // are blended more than once.
            int i0 = MathUtil.Max(0, iCentre - 1);
            int i2 = MathUtil.Min(256, iCentre + 1);
            int j2 = MathUtil.Min(256, jCentre + 1);
            int j0 = MathUtil.Max(0, jCentre - 1);

            height *= TerrainSpatialScaleInv.Z;

            // avoids some divides
            float unroundness = 1 - roundness;

            // Blend weights fall off outward: the centre gets roundness, edges 0.9 * roundness and
            // corners 0.63 * roundness. E.g. roundness 1 sets the centre exactly and moves the
            // corners 63% of the way.
            int idx = iCentre + jCentre * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * roundness + m_heights[idx] * (unroundness);
            }

            roundness *= 0.9f;          // these just arent 1:1 calcs, we need to square it for a smoother variance.
            unroundness = 1 - roundness;

            idx = iCentre + j2 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = iCentre + j0 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = i0 + jCentre * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = i2 + jCentre * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }

            roundness *= 0.7f;
            unroundness = 1 - roundness;
            idx = i0 + j2 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = i0 + j0 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = i2 + j2 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }
            idx = i2 + j0 * TERRAINVWIDTH;
            if (m_locked[idx] <= 0 || (m_heights[idx] < dipBelowHeight && height < dipBelowHeight))
            {
                m_heights[idx] = height * (roundness) + m_heights[idx] * (unroundness);
            }

            PropagateAll(iCentre, jCentre);
        }

        //------------
        // SetLocks
        // Sets a lock at the closest position to the requested x,y with the locked value.
        public void SetLocks(float x, float y, float radius, int minVertRadius, int locked)
        {
            // A zero lock count changes nothing, so the work is skipped.
            if (locked != 0)
            {
                Vector2 pos = new Vector2();
                pos.X = (x - TerrainOffset.X) * TERRAINSCALEINV;
                pos.Y = (y - TerrainOffset.Y) * TERRAINSCALEINV;
                // Radius in grid units. The extra 0.01 keeps a vertex lying exactly on the radius
                // inside despite rounding.
                radius = radius * TERRAINSCALEINV + 0.01f;        // modify us to the terrain coord space, as well as buffer a bit 
                // add on the buffer:
                int gridRadius = (int)radius + minVertRadius;
                // Truncates the centre, unlike LockAndColor and AutoColor, which round it.
                int i = MathUtil.Clamp((int)pos.X, 0, TERRAINVWIDTH - 1);
                int j = MathUtil.Clamp((int)pos.Y, 0, TERRAINVHEIGHT - 1);
                
                // minVertRadius only widens the scanned box; the radius test in the inner overload
                // still decides which vertices change. Upper bounds clamp to 255, so the last row
                // and column are never in range.
                int minI = MathUtil.Clamp(i - gridRadius, 0, TERRAINVWIDTH - 2);
                int maxI = MathUtil.Clamp(i + gridRadius + 1, 0, TERRAINVWIDTH - 2);
                int minJ = MathUtil.Clamp(j - gridRadius, 0, TERRAINVHEIGHT - 2);
                int maxJ = MathUtil.Clamp(j + gridRadius + 1, 0, TERRAINVHEIGHT - 2);
                SetLocks(locked, radius, pos, minI, maxI, minJ, maxJ);
            }
        }

        //------------
        // PaintColor
        // Paint a color, only using the intensity value, used in the backhoe for colouring the terrain.
        public void PaintColor(TerrainPalette type, float x, float y, float radius, int minVertRadius, float intensity )
        {
            // W is 0, so the lerp leaves alpha unchanged while painting RGB.
            Vector4 vecIntensity = new Vector4(intensity, intensity, intensity, 0.0f);
            Vector4 paint;
            switch (type)
            {
                case TerrainPalette.Dirt:
                    paint = TerrainPaletteDirt;
                    break;
                case TerrainPalette.Grass:
                    paint = TerrainPaletteGrass;
                    break;
                case TerrainPalette.Snow:
                    paint = TerrainPaletteSnow;
                    break;
                case TerrainPalette.Rock:
                // Water and MAX also paint as rock.
                default:
                    paint = TerrainPaletteRock;
                    break;
            }
            LockAndColor(x, y, radius, minVertRadius, 0, ref paint, ref vecIntensity);
        }

        //------------
        // LockAndColor
        // Sets a lock at the closest position to the requested x,y with the locked value
        // Also sets the colour at the position to the colour specified.
        public void LockAndColor(float x, float y, float radius, int minVertRadius, int locked, ref Vector4 color, ref Vector4 intensity)
        {
            Vector2 pos = new Vector2();
            pos.X = (x - TerrainOffset.X) * TERRAINSCALEINV;
            pos.Y = (y - TerrainOffset.Y) * TERRAINSCALEINV;
            radius = radius * TERRAINSCALEINV + 0.01f;        // modify us to the terrain coord space, as well as buffer a bit 
            // add on the buffer:
            int gridRadius = (int)radius + minVertRadius;
            int i = MathUtil.Clamp((int)(pos.X + 0.5f), 0, TERRAINVWIDTH - 1);
            int j = MathUtil.Clamp((int)(pos.Y + 0.5f), 0, TERRAINVHEIGHT - 1);
            int minI = MathUtil.Clamp(i - gridRadius, 0, TERRAINVWIDTH - 2);
            int maxI = MathUtil.Clamp(i + gridRadius+1, 0, TERRAINVWIDTH - 2);
            int minJ = MathUtil.Clamp(j - gridRadius, 0, TERRAINVHEIGHT - 2);
            int maxJ = MathUtil.Clamp(j + gridRadius+1, 0, TERRAINVHEIGHT - 2);
            // PaintColor passes 0 here to colour without locking.
            if (locked != 0)
            {
                SetLocks(locked, radius, pos, minI, maxI, minJ, maxJ);
            }
            SetColors(ref color, ref intensity, radius, pos, minI, maxI, minJ, maxJ);
        }

        //------------
        // AutoColor
        // Colours the terrain based originally on height, angle and generated prelin parameters.
        public void AutoColor(float x, float y, float radius, int minVertRadius)
        {
            Vector2 pos = new Vector2();
            pos.X = (x - TerrainOffset.X) * TERRAINSCALEINV;
            pos.Y = (y - TerrainOffset.Y) * TERRAINSCALEINV;
            radius = radius * TERRAINSCALEINV + 0.01f;        // modify us to the terrain coord space, as well as buffer a bit 
            // add on the buffer:
            int gridRadius = (int)radius + minVertRadius;
            int i = MathUtil.Clamp((int)(pos.X + 0.5f), 0, TERRAINVWIDTH - 1);
            int j = MathUtil.Clamp((int)(pos.Y + 0.5f), 0, TERRAINVHEIGHT - 1);
            int minI = MathUtil.Clamp(i - gridRadius, 0, TERRAINVWIDTH - 2);
            int maxI = MathUtil.Clamp(i + gridRadius + 1, 0, TERRAINVWIDTH - 2);
            int minJ = MathUtil.Clamp(j - gridRadius, 0, TERRAINVHEIGHT - 2);
            int maxJ = MathUtil.Clamp(j + gridRadius + 1, 0, TERRAINVHEIGHT - 2);
            CalculateColors(minI, maxI, minJ, maxJ, true);
        }

        //------------
        // SetLocks
        // Sets a lock at the closest position to the requested x,y with the locked value.
        public void SetLocks(int locked, float radius, Vector2 pos, int minI, int maxI, int minJ, int maxJ)
        {
            float radiusSqr = radius * radius;
            for (int j = minJ; j <= maxJ; j++)
            {
                for (int i = minI; i <= maxI; i++)
                {
                    Vector2 vecOffset = new Vector2();
                    vecOffset.X = i - pos.X;
                    vecOffset.Y = j - pos.Y;
                    if (vecOffset.LengthSquared() <= radiusSqr)
                    {
                        m_locked[i + j * TERRAINVWIDTH] += locked;
                    }
                }
            }
        }

        //------------
        // SetColours
        // Sets colours at a point to a heading.
        public void SetColors(ref Vector4 color, ref Vector4 intensity, float radius, Vector2 pos, int minI, int maxI, int minJ, int maxJ)
        {
            float radiusSqr = radius * radius;
            float radiusInv = 1.0f / radius;
            for (int j = minJ; j <= maxJ; j++)
            {
                for (int i = minI; i <= maxI; i++)
                {
                    Vector2 vecOffset = new Vector2();
                    vecOffset.X = i - pos.X;
                    vecOffset.Y = j - pos.Y;
                    float length2 = vecOffset.LengthSquared();
                    if (length2 <= radiusSqr)
                    {
                        float length = vecOffset.Length();
                        Vector4 currentColor = m_colors[i + j * TERRAINVWIDTH].ToVector4();
                        // The weight falls linearly from 1 at the centre to 0.1 at the radius,
                        // never below 0.1; e.g. radius 4 and distance 2 give 0.5 times intensity.
                        float intense = MathUtil.Max(1.0f - length * radiusInv, 0.1f);
                        Vector4 alpha = intensity * intense;
                        Vector4 result;
                        MathUtil.Lerp(ref currentColor, ref color, ref alpha, out result);
                        m_colors[i + j * TERRAINVWIDTH] = new Color(result);
                    }
                }
            }
        }

        //------------
        // LockGroupHeight
        // Locks a terrain point as well as all the points proximal to it.
        public void LockGroupHeight(float x, float y, int locked)
        {
            int iCentre = GetNearestI(x);
            int jCentre = GetNearestJ(y);

            // Clamped indices repeat at the border, so an edge vertex can be counted twice.
            // Calling again with -locked at the same point undoes it exactly.
            int i0 = MathUtil.Max(0, iCentre - 1);
            int i2 = MathUtil.Min(TERRAINVWIDTH - 1, iCentre + 1);
            int j2 = MathUtil.Min(TERRAINVHEIGHT - 1, jCentre + 1);
            int j0 = MathUtil.Max(0, jCentre - 1);

            // were locking everything around the point
            int idx = iCentre + jCentre * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = iCentre + j0 * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = iCentre + j2 * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i0 + jCentre * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i2 + jCentre * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i0 + j0 * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i0 + j2 * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i2 + j0 * TERRAINVWIDTH;
            m_locked[idx] += locked;

            idx = i2 + j2 * TERRAINVWIDTH;
            m_locked[idx] += locked;
        }

        //------------
        // PropagateAll
        private void PropagateAll(int i, int j)
        {
            int alterRadius;
            // Heights come first, then normals over the changed area, then colours, which read the
            // new normals.
            PropagateHeight(i, j, m_heights[i + j * TERRAINVWIDTH], out alterRadius);
            CalculateNormals(i, j, alterRadius);
            CalculateColors(i, j, alterRadius, false);
        }

        //------------
        // PropagateHeight
        // when a terrain point is set to a new height, this function will "propagate" its new value away creating a terrain pulse.
        // grid along neighbouring positions.
        private void PropagateHeight(int i, int j, float centerHeight, out int alterRadius)
        {
            alterRadius = 0;
            // The walk is a square spiral out from (i, j). Each turn steps index vertices along i,
            // then index along j, alternating direction, and the walk stops after 65 turns, about
            // 32 vertices out. Rows or columns off the grid are skipped a whole edge at a time.
            int area = CHUNKWIDTH;
            // pos keeps the start point before i and j move along the spiral.
            Vector2 pos = new Vector2(i, j);           // NOTE: INTs are compared as floats, and handled with an implicit cast
            int index = 0;
            int dir = -1;
            int edgeLength = 0;

            while (index <= area)
            {
                index++;
                dir = -dir;
                edgeLength = index;
                if (j >= 0 && j < TERRAINVHEIGHT)
                {
                    // Makes the edge peice of the diamond to modify
                    for (int k = 0; k < edgeLength; k++)
                    {
                        i += dir;
                        if (i >= 0 && i < TERRAINVWIDTH)
                        {
                            Vector2 posDelta = (new Vector2(i, j) - pos);
                            float change = posDelta.Length() * HEIGHTDELTA;
                            // Allowed height difference from the centre is 16 per step, reduced
                            // close by. E.g. distance 1 allows 16 * 0.3 = 4.8, distance 2 allows
                            // 32 * 0.5 = 16, and from 4.5 on it is the full 16 per step. Heights
                            // outside this envelope are pulled back onto it; locked vertices are
                            // not touched.
                            change *= MathUtil.Saturate(posDelta.Length() * 0.2f + 0.1f);
                            int idx = i + j * TERRAINVWIDTH;

                            if (m_locked[idx] <= 0)
                            {
                                float delt = m_heights[idx] - centerHeight;
                                if (delt > change)
                                {
                                    m_heights[idx] = centerHeight + change;
                                    alterRadius = index;
                                }
                                else if (delt < -change)
                                {
                                    m_heights[idx] = centerHeight - change;
                                    alterRadius = index;
                                }
                            }
                        }
                    }
                }
                else
                {
                    i += (dir * edgeLength);
                }
                if (i >= 0 && i < TERRAINVWIDTH)
                {
                    for (int k = 0; k < edgeLength; k++)
                    {
                        j += dir;
                        if (j >= 0 && j < TERRAINVHEIGHT)
                        {
                            Vector2 posDelta = (new Vector2(i, j) - pos);
                            float change = posDelta.Length() * HEIGHTDELTA;
                            change *= MathUtil.Saturate(posDelta.Length() * 0.2f + 0.1f);
                            int idx = i + j * TERRAINVWIDTH;

                            if (m_locked[idx] <= 0)
                            {
                                float delt = m_heights[idx] - centerHeight;
                                if (delt > change)
                                {
                                    m_heights[idx] = centerHeight + change;
                                    alterRadius = index;
                                }
                                else if (delt < -change)
                                {
                                    m_heights[idx] = centerHeight - change;
                                    alterRadius = index;
                                }
                            }
                        }
                    }
                }
                else
                {
                    j += (dir * edgeLength);
                }
            }
            // The spiral turn is roughly twice the distance reached, so it is halved; e.g. a last
            // change at turn 10 gives 5 + 2 = 7.
            alterRadius >>= 1;
            alterRadius += 2;							// a lil' bit of padding to ensure removal of cracks in calculation
        }

        //------------
        // CalculateColors
        // Calculates the colours around the i, j position with alterRadius being how far in either direction to work outwards
        // Colours based on angle, height and produces a terrain  scape that fits thermally.
        public void CalculateColors(int i, int j, int alterRadius, bool ignoreLock)
        {
            // Clamped to 1..255, matching the normals range.
            int minI = MathUtil.Clamp(i - alterRadius, 1, TERRAINVWIDTH - 2);
            int maxI = MathUtil.Clamp(i + alterRadius, 1, TERRAINVWIDTH - 2);
            int minJ = MathUtil.Clamp(j - alterRadius, 1, TERRAINVHEIGHT - 2);
            int maxJ = MathUtil.Clamp(j + alterRadius, 1, TERRAINVHEIGHT - 2);

            CalculateColors(minI, maxI, minJ, maxJ, ignoreLock);
        }
        public void CalculateColors(int minI, int maxI, int minJ, int maxJ, bool ignoreLock)
        {
            for (int j = minJ; j <= maxJ; j++)
            {
                // Skip what we can
                for (int i = minI; i <= maxI; i++)
                {
                    int idx = i + j * TERRAINVWIDTH;
                    if (m_locked[idx] <= 0 || ignoreLock)
                    {
                        // Now, if we're still continuing, lets safely calculate stuffs.
                        float height = m_heights[idx];

                        // Seeded from the vertex index, so each vertex draws from its own seed.
                        MathUtil.SeedChain chain = new MathUtil.SeedChain(idx);

                        Vector3 accum;                                                      // our terrain palette values.

                        // There are three height bands: below BEACHHEIGHT (12), above 204.8, and
                        // the rest in between.
                        if (height < BEACHHEIGHT)
                        {
                            // Sandy beach for near water area.
                            float angleFactor = m_normals[idx].Z * 0.5f;
                            accum.X = m_perlinNoise[idx];
                            accum.Y = 0;
                            accum.Z = (1.0f - m_perlinNoise[idx]) * 0.5f + angleFactor;
                        }
                        else if (height > MAXHEIGHT * 0.4f)
                        {
                            // Colours mountian area, this is a subcasing of grass as the other 50% right above this flick.
                            float percentago = (height - MAXHEIGHT * 0.4f) / (MAXHEIGHT * 0.4f);
                            // percentago reaches 1 at 409.6 and exceeds 1 above that, which makes
                            // 1 - percentago negative.
                            accum = new Vector3(1.0f - percentago,
                               m_perlinNoise[idx] * (1.0f - percentago),
                               MathUtil.Rand(ref chain, percentago, 1));

                            // normal.Z above 0.5 means a slope flatter than 60 degrees; steeper
                            // slopes give angleFactor 0. Flat ground gives 0.5 here and 1.0 in the
                            // middle band.
                            float angleFactor = MathUtil.Max(m_normals[idx].Z - 0.5f, 0);
                            float rand = MathUtil.Rand(ref chain, angleFactor, 1);
                            float randOther = MathUtil.Rand(ref chain, 0, (1.0f - angleFactor) * 0.5f);
                            accum.X = MathUtil.Min(accum.X * angleFactor + randOther * (1.0f - accum.Z), 1.0f);
                            accum.Y = (accum.Y * (rand * angleFactor));		// mult the snow away
                            accum.Z = accum.Z * (rand);			// lower the rock
                        } else {
                            accum = new Vector3(1,
                               m_perlinNoise[idx],
                               0);

                            float angleFactor = MathUtil.Max(m_normals[idx].Z - 0.5f, 0) * 2.0f;
                            float rand = MathUtil.Rand(ref chain, angleFactor, 1);
                            float randOther = MathUtil.Rand(ref chain, 0, (1.0f - angleFactor) * 0.5f);
                            accum.X = MathUtil.Min(accum.X * angleFactor + randOther * (1.0f - accum.Z), 1.0f);
                            accum.Y = (accum.Y * (rand * angleFactor));		// mult the snow away
                            accum.Z = accum.Z * (rand * rand);			// lower the rock
                        }

                        int iMin1 = MathUtil.Max(0, i - 1);
                        int iPlus1 = MathUtil.Min(TERRAINVWIDTH - 1, i + 1);
                        int jMin1 = MathUtil.Max(0, j - 1);
                        int jPlus1 = MathUtil.Min(TERRAINVHEIGHT - 1, j + 1);

                        // Smooth height change
                        float deltaA = m_heights[iMin1 + j * TERRAINVWIDTH] - height;
                        float deltaB = m_heights[i + jPlus1 * TERRAINVWIDTH] - height;
                        float deltaC = m_heights[iPlus1 + j * TERRAINVWIDTH] - height;
                        float deltaD = m_heights[i + jMin1 * TERRAINVWIDTH] - height;
                        float altEffect = deltaA + deltaC + deltaB + deltaD;

                        float deltaE = m_heights[iMin1 + jPlus1 * TERRAINVWIDTH] - height;
                        float deltaF = m_heights[iPlus1 + jPlus1 * TERRAINVWIDTH] - height;
                        float deltaG = m_heights[iMin1 + jMin1 * TERRAINVWIDTH] - height;
                        float deltaH = m_heights[iPlus1 + jMin1 * TERRAINVWIDTH] - height;
                        altEffect += deltaE + deltaF + deltaG + deltaH;

                        // Smooth waves
                        altEffect *= 4.0f / 512.0f; // diag is ~sqrt(2)*16 is max delta
                        altEffect = MathUtil.Saturate(altEffect);
                        float percentSnow = 1.0f - altEffect;
                        percentSnow *= percentSnow;								// persuade into cracs

                        m_colors[idx] = new Color(accum.X, accum.Y, accum.Z, percentSnow);
                    }

                }
            }
        }
    }
}
