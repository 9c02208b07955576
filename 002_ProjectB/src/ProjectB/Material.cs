/*
 * Holds what one material needs in order to be drawn: two effect handles, six texture handles, a
 * diffuse colour and a shininess. Every setter is private, so the constructor fixes all of them.
 * The handles are kept as given and are not loaded here.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// A material as MaterialData names it: effect and texture handles, resolved when drawn, and its colour terms.
    /// </summary>
    public class Material
    {
        /// <summary>
        /// The four shader maps are taken by position, so ShaderMap1 to ShaderMap4 receive the
        /// arguments in the order they are passed.
        /// </summary>
        public Material(Handle<Effect> effect, Handle<Effect> effectLOD, Handle<Texture2D> baseMap, Handle<Texture2D> lightMap,
            Handle<Texture2D> shaderMap1, Handle<Texture2D> shaderMap2, Handle<Texture2D> shaderMap3, Handle<Texture2D> shaderMap4,
            Vector4 diffuse, float shininess)
        {
            Effect = effect;
            EffectLOD = effectLOD;
            BaseMap = baseMap;
            LightMap = lightMap;
            ShaderMap1 = shaderMap1;
            ShaderMap2 = shaderMap2;
            ShaderMap3 = shaderMap3;
            ShaderMap4 = shaderMap4;
            Diffuse = diffuse;
            Shininess = shininess;
        }

        public Handle<Effect> Effect { get; private set; }
        public Handle<Effect> EffectLOD { get; private set; }
        public Handle<Texture2D> BaseMap { get; private set; }
        public Handle<Texture2D> LightMap { get; private set; }
        public Handle<Texture2D> ShaderMap1 { get; private set; }
        public Handle<Texture2D> ShaderMap2 { get; private set; }
        public Handle<Texture2D> ShaderMap3 { get; private set; }
        public Handle<Texture2D> ShaderMap4 { get; private set; }
        public Vector4 Diffuse { get; private set; }
        public float Shininess { get; private set; }
    }
}
