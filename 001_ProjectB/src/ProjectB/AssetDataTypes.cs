using System;

namespace ProjectB
{
    /// <summary>
    /// Data entity of a game asset.
    /// </summary>
    public class AssetData
    {
        // Internal asset name.
        private string m_assetName;

        // Internal asset type
        private string m_assetType;

        /// <summary>
        /// Initializes a new instance of the AssetData class.
        /// </summary>
        public AssetData()
        {
        }

        /// <summary>
        /// Name of the asset resource.
        /// </summary>
        public string AssetName
        {
            get
            {
                return m_assetName;
            }
            set
            {
                m_assetName = value.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Asset type of the resource.
        /// </summary>
        public string AssetType
        {
            get
            {
                return m_assetType;
            }
            set
            {
                m_assetType = value.ToLowerInvariant();
            }
        }
    }
}
