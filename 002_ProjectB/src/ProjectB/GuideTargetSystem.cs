/*
 * Collects the positions and intensities of gate props from a PropWorld and picks the one the
 * guide should head for. SetTargets rebuilds the list from scratch on each call and Reset empties
 * it; GetBestTarget only reads the list, so it sees whatever the last of those two calls left.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// The places the guide bird leads the kite to: the world's gates, read from the props like GateSystem reads them.
    /// </summary>
    public class GuideTargetSystem
    {
        private struct Target
        {
            public Vector3 Position;
            public float Intensity;
        }

        /// <summary>
        /// Props are matched on the ID of this handle alone, so any category whose handle has the
        /// same ID counts as a gate.
        /// </summary>
        private readonly Handle<string> TargetCategory = new Handle<string>("Gate");

        private List<Target> m_targets;

        public GuideTargetSystem()
        {
            m_targets = new List<Target>(100);
        }

        public void Reset()
        {
            m_targets.Clear();
        }

        public void SetTargets(GameManager game, PropWorld props)
        {
            List<PropEntity> propList = props.PropEntities;

            m_targets.Clear();
            for (int i = 0; i < props.Count; i++)
            {
                if (game.Props.Get(propList[i].Prop).Category.ID == TargetCategory.ID)
                {
                    Target target = new Target();
                    target.Position = propList[i].Spatial.Position;
                    target.Intensity = propList[i].Intensity;
                    m_targets.Add(target);
                }
            }
        }

        /// <summary>
        /// The nearest target stronger than what has been cleansed; else the nearest; else the kite itself.
        /// </summary>
        public Vector3 GetBestTarget(Vector3 kitePosition, float cleanseLevel)
        {
            // Starting from the kite's position with an unbeatable distance means an empty list
            // returns the kite itself.
            Vector3 best = kitePosition;
            float bestDistSq = float.MaxValue;
            bool bestAbove = false;

            for (int i = 0; i < m_targets.Count; i++)
            {
                bool above = m_targets[i].Intensity > cleanseLevel;
                float distSq = (m_targets[i].Position - kitePosition).LengthSquared();
                // A target above the cleanse level beats any that is not, at any distance;
                // otherwise only a strictly closer target of the same kind wins. With cleanse
                // level 0.5, gate A (0.3) at distance 5 and gate B (0.8) at distance 20, B is
                // chosen. Equal distances keep the earlier target.
                if ((above && !bestAbove) || (above == bestAbove && distSq < bestDistSq))
                {
                    best = m_targets[i].Position;
                    bestDistSq = distSq;
                    bestAbove = above;
                }
            }
            return best;
        }
    }
}
