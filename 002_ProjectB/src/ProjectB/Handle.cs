/*
 * Turns asset names into 32-bit IDs. Each name is hashed case-insensitively, one character at a
 * time, and the comparers let handles act as dictionary keys by comparing only those IDs.
 * DoubleHandle keeps a second ID chained from the first name through a second one. The type
 * parameter only separates kinds of handle and takes no part in the value.
 */
using System;
using System.Collections.Generic;

namespace ProjectB
{
    public struct Handle<T>
    {
        public static readonly HandleComparer<T> Comparer = new HandleComparer<T>();
        
        public uint ID;

        /// <summary>
        /// Each character is lowercased, xored into the hash and multiplied, so names differing
        /// only in case get the same ID. The name must not be null.
        /// </summary>
        public Handle(string name)
        {
            uint hash = 2166136261;

            int nameLen = name.Length;
            for (int i = 0; i < nameLen; i++)
            {
                char c = Char.ToLowerInvariant(name[i]);
                hash ^= c;
                hash *= 16777619;
            }

            ID = hash;
        }

        /// <summary>
        /// Stores an already computed ID unchanged.
        /// </summary>
        public Handle(uint prehash)
        {
            ID = prehash;
        }

        public bool Equals(Handle<T> handle)
        {
            return (ID == handle.ID);
        }

        /// <summary>
        /// Zero means no asset, which is also the ID of a default handle.
        /// </summary>
        public bool IsValid()
        {
            return (ID != 0);
        }
    }

    public class HandleComparer<T> : System.Collections.Generic.EqualityComparer<Handle<T>>
    {
        public override bool Equals(Handle<T> x, Handle<T> y)
        {
            return (x.ID == y.ID);
        }

        public override int GetHashCode(Handle<T> x)
        {
            // The cast keeps the bits, so IDs above int.MaxValue become negative codes.
            return (int)x.ID;
        }
    }

    public struct DoubleHandle<T>
    {
        public static readonly DoubleHandleComparer<T> Comparer = new DoubleHandleComparer<T>();

        public uint ID;
        public uint ID2;

        public DoubleHandle(string name, string name2)
        {
            uint hash = 2166136261;

            int nameLen = name.Length;
            for (int i = 0; i < nameLen; i++)
            {
                char c = Char.ToLowerInvariant(name[i]);
                hash ^= c;
                hash *= 16777619;
            }
            ID = hash;

            // ID2 continues from the first name's hash, so it covers both names in order. A null
            // or empty second name leaves ID2 equal to ID.
            int name2Len = (name2 != null) ? name2.Length : 0;
            for (int i = 0; i < name2Len; i++)
            {
                char c = Char.ToLowerInvariant(name2[i]);
                hash ^= c;
                hash *= 16777619;
            }
            ID2 = hash;
        }

        /// <summary>
        /// Only the first ID is checked.
        /// </summary>
        public bool IsValid()
        {
            return (ID != 0);
        }
    }

    public class DoubleHandleComparer<T> : System.Collections.Generic.EqualityComparer<DoubleHandle<T>>
    {
        public override bool Equals(DoubleHandle<T> x, DoubleHandle<T> y)
        {
            bool value = (x.ID == y.ID);
            value = value && (x.ID2 == y.ID2);

            return value;
        }

        public override int GetHashCode(DoubleHandle<T> x)
        {
            // Hashing only ID puts pairs that share a first name in one bucket, and Equals still
            // tells them apart by ID2.
            return (int)x.ID;
        }
    }
}
