/*
 * Wraps an Effect. Its parameters are stored in a dictionary keyed by the uint ID that
 * Handle<string> gives for each parameter name. The write-only properties look the name up on
 * every set, and skip it quietly when the effect has no such parameter. The SetValue overloads
 * take a handle the caller has already built, so no new handle is made for each set.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Wraps an Effect: each property sets the effect parameter of the same name.
    /// A parameter the effect does not have is skipped.
    /// </summary>
    public class Shader
    {
        private Effect m_effect;
        private Dictionary<uint, EffectParameter> m_parameters;

        public Shader(Effect effect)
        {
            m_effect = effect;
            m_parameters = new Dictionary<uint, EffectParameter>();
            foreach (EffectParameter parameter in effect.Parameters)
            {
                // If two parameter names give the same ID, the one that comes later in
                // effect.Parameters replaces the earlier one.
                m_parameters[new Handle<string>(parameter.Name).ID] = parameter;
            }
        }

        public Effect Effect { get { return m_effect; } }

        private EffectParameter this[string name]
        {
            get
            {
                EffectParameter parameter;
                // When the lookup misses, TryGetValue leaves parameter null. The null-conditional
                // calls in the properties below rely on that.
                m_parameters.TryGetValue(new Handle<string>(name).ID, out parameter);
                return parameter;
            }
        }

        /// <summary>
        /// Each set builds a new Handle from the literal name and does the dictionary lookup again.
        /// A property whose name the effect lacks does nothing.
        /// </summary>
        public Matrix World { set { this["World"]?.SetValue(value); } }
        public Matrix ViewProjection { set { this["ViewProjection"]?.SetValue(value); } }
        public Matrix ShadowProj { set { this["ShadowProj"]?.SetValue(value); } }
        public Vector3 Eye { set { this["Eye"]?.SetValue(value); } }
        public Texture2D ShadowMap { set { this["ShadowMap"]?.SetValue(value); } }
        public Texture2D GBufferMap { set { this["GBufferMap"]?.SetValue(value); } }
        public Texture2D ReflectionMap { set { this["ReflectionMap"]?.SetValue(value); } }
        /// <summary>
        /// Sets the whole array parameter from the Vector4 values given.
        /// </summary>
        public Vector4[] LightSet1 { set { this["LightSet1"]?.SetValue(value); } }
        public Vector4 AmbientLight { set { this["AmbientLight"]?.SetValue(value); } }
        public Vector4 FogParam { set { this["FogParam"]?.SetValue(value); } }
        public Vector4 OutlineTint { set { this["OutlineTint"]?.SetValue(value); } }
        public Texture2D BaseMap { set { this["BaseMap"]?.SetValue(value); } }
        public Texture2D LightMap { set { this["LightMap"]?.SetValue(value); } }
        public Texture2D ShaderMap1 { set { this["ShaderMap1"]?.SetValue(value); } }
        public Texture2D ShaderMap2 { set { this["ShaderMap2"]?.SetValue(value); } }
        public Texture2D ShaderMap3 { set { this["ShaderMap3"]?.SetValue(value); } }
        public Texture2D ShaderMap4 { set { this["ShaderMap4"]?.SetValue(value); } }
        public Vector4 MatDiffuse { set { this["MatDiffuse"]?.SetValue(value); } }
        public Vector4 MatGlowSpec { set { this["MatGlowSpec"]?.SetValue(value); } }
        public Vector2 Saturation { set { this["Saturation"]?.SetValue(value); } }
        public Vector3 Tint { set { this["Tint"]?.SetValue(value); } }

        public void SetValue(Handle<string> name, float value)
        {
            EffectParameter parameter;
            // A handle whose ID matches no parameter is ignored, the same as the named properties.
            if (m_parameters.TryGetValue(name.ID, out parameter)) parameter.SetValue(value);
        }

        public void SetValue(Handle<string> name, Vector3 value)
        {
            EffectParameter parameter;
            if (m_parameters.TryGetValue(name.ID, out parameter)) parameter.SetValue(value);
        }

        public void SetValue(Handle<string> name, Matrix value)
        {
            EffectParameter parameter;
            if (m_parameters.TryGetValue(name.ID, out parameter)) parameter.SetValue(value);
        }
    }
}
