/*
 * Stores particle state as parallel arrays, where the same index in every array describes one
 * particle slot.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class ParticleGroup
    {
        public bool[] Alive;
        public Vector3[] Velocities;
        public Vector3[] Positions;
        public Vector2[] Sizes;
        public float[] Rotations;
        public float[] LifeLeft;
        public float[] LifeTimes;
        public float[] Opacities;

        /// <summary>
        /// Every array gets the same length, count; zero gives empty arrays, and a negative count
        /// throws OverflowException at the first allocation.
        /// </summary>
        public ParticleGroup(int count)
        {
            Alive = new bool[count];
            Velocities = new Vector3[count];
            Positions = new Vector3[count];
            Sizes = new Vector2[count];
            Rotations = new float[count];
            LifeLeft = new float[count];
            LifeTimes = new float[count];
            Opacities = new float[count];
        }
    }
}
