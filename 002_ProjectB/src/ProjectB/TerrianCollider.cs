/*
 * Snaps entities onto the terrain by overwriting the Z of each position in the GameEntities array
 * with the terrain's smooth height there.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class TerrianCollider
    {
        public static void ResolveTerrainCollision(GameEntities entities, Terrain terrain)
        {
            int entityCount = entities.Count;
            Vector3[] positions = entities.Positions;
            for ( int i = 0; i < entityCount; i++ )
            {
                positions[ i ].Z = terrain.GetSmoothHeight(positions[i]);
            }
        }
    }
}
