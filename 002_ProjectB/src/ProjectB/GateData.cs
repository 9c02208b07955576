/*
 * Holds one array of booleans, Cleansed, with no other state.
 */
using Microsoft.Xna.Framework;
using System.Xml.Serialization;

namespace ProjectB
{
    public struct GateData
    {
        public bool[] Cleansed;
    }
}
