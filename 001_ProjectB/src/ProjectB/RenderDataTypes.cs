using Microsoft.Xna.Framework;

namespace ProjectB
{
    // Render Data Types
    //
    // Render Data Types are mainly used by the client render plugin when rendering game required
    // special 3D assets or effects.

    /// <summary>
    /// Content data specification for a material instance. Material instances are created as
    /// effect instances at runtime and cached for rendering.
    /// </summary>
    public class MaterialData
    {
        // Used effect
        public string Effect;

        // LOD effect
        public string LODEffect;

        // Name of the base color map
        public string Basemap;

        // Name of the light color map
        public string Lightmap;

        // Special shader maps for shader features like bump mapping and specular mapping
        public string ShaderMap1;
        public string ShaderMap2;
        public string ShaderMap3;
        public string ShaderMap4;

        // Material properties
        public Color Diffuse;
        public float Shininess;

        /// <summary>
        /// Initialize a new instance of the MaterialData class.
        /// </summary>
        public MaterialData()
        {
        }
    }
}
