/*
 * Pairs a float value with the ID of a Prop handle built from a name, and holds a reusable entity
 * list for metric analysis.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    public struct PropValue
    {
        public float Value;
        public UInt32 ID;
        public PropValue(string name, float value)
        {
            // Only the handle's ID is kept, not the name itself.
            Handle<Prop> p = new Handle<Prop>(name);
            ID = p.ID;
            Value = value;
        }
    }

    public class MetricAnalyzer
    {
        // Reusables, reduces allocations.
        List<PropEntity> m_tempEnts;


        public MetricAnalyzer()
        {
            // Capacity 1000 is reserved up front so the list can be reused without growing.
            m_tempEnts = new List<PropEntity>(1000);
        }
    }
}
