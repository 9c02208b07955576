/*
 * Wraps a list of AssetData built from the constructor's array and exposes it through AssetList.
 * It also creates a dictionary keyed by Handle<AssetData> that uses the handle type's own
 * comparer.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// For storing asset metadata.
    /// </summary>
    public class AssetSet
    {
        private List<AssetData> m_assetData;
        private Dictionary<Handle<AssetData>, AssetData> m_assetDictionary;

        public AssetSet(AssetData[] assets)
        {
            m_assetData = new List<AssetData>();
            // The array's elements are added to a new list, so later Add or Remove calls on
            // AssetList do not change the caller's array.
            m_assetData.AddRange(assets);
            m_assetDictionary = new Dictionary<Handle<AssetData>, AssetData>(Handle<AssetData>.Comparer);
        }

        public List<AssetData> AssetList { get { return m_assetData; } }
    }
}
