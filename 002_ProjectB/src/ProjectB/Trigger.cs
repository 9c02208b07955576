/*
 * Holds one earnable entry: its key, handles to its name, description and icon, whether it has
 * been earned, and when it was earned.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public struct Trigger
    {
        public int Key;
        public Handle<String> Name;
        public Handle<Texture2D> Icon;
        public bool Earned;
        public DateTime DateTimeEarned;
        public Handle<String> Description;
    }
}
