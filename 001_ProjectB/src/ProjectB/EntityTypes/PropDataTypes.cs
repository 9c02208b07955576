using System;

namespace ProjectB
{
    /// <summary>
    /// Content data specification for a prop entity type. All prop entity types reference a prop class data type
    /// under the category for managing prop specifications at runtime.
    /// </summary>
    public class PropData
    {
        // Name of prop
        public string Name;

        // Category of prop
        public string Category;

        // Name of default mesh
        public string Model;

        // Name of LOD mesh
        public string LODModel;

        // Name of shared material
        public string Material;

        // Type of prop
        public string Type;

        // Attached particle system
        public string Particle;

        // Amount of regeneratable resources provided by this prop
        public int Resources;

        // Amount of discoverable cash provided by this prop
        public int Cash;

        /// <summary>
        /// Initialize a new instance of the PropData class.
        /// </summary>
        public PropData()
        {
        }
    };
}
