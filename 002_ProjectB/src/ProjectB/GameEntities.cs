/*
 * Keeps a fixed-size pool of prop entities as parallel arrays indexed by slot: Active marks which
 * slots are in use, and Props, Positions, Velocities and Accelerations hold each slot's data. The
 * constructor fills every slot up front, and AddEntity later claims a free slot and overwrites its
 * data.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class GameEntities
    {
        /// <summary>
        /// Capacity of the pool and the length of every array below; it is set once by the
        /// constructor.
        /// </summary>
        public int Count;

        public bool[] Active;

        public PropEntity[] Props;
        public Vector3[] Velocities;
        public Vector3[] Accelerations;
        public Vector3[] Positions;

        public GameEntities(GameManager game, int count)
        {
            this.Count = count;

            this.Active = new bool[count];

            this.Props = new PropEntity[count];
            Handle<Prop> propHandle = new Handle<Prop>(0);
            for (int i = 0; i < count; i++)
            {
                // Each slot gets its own PropEntity built from handle 0, so AddEntity can rebind
                // an existing object instead of allocating one.
                this.Props[i] = new PropEntity(propHandle, game);
            }

            this.Velocities = new Vector3[count];
            this.Accelerations = new Vector3[count];
            this.Positions = new Vector3[count];
        }

        public int AddEntity(GameManager game, Handle<Prop> propHandle, Vector3 position, Vector3 accel, Vector3 velocity)
        {
            // A linear scan takes the lowest-numbered inactive slot. If no slot is free the method
            // returns -1 and changes nothing, so callers must check for a negative index.
            int idx = -1;
            for (int i = 0; i < this.Count; i++)
            {
                if (!this.Active[i])
                {
                    idx = i;
                    break;
                }
            }
            if (idx < 0)
            {
                return idx;
            }
            this.Active[idx] = true;
            PropEntity prop = this.Props[idx];
            // The slot's prop is rebound to the requested handle before its spatial position is
            // set. The same position is also stored in Positions.
            prop.UpdateProp(propHandle, game);
            prop.Spatial.Position = position;
            this.Positions[idx] = position;
            this.Velocities[idx] = velocity;
            this.Accelerations[idx] = accel;
            return idx;
        }
    }
}
