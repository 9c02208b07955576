/*
 * Describes one prop definition: name and category handles, a model with a separate LOD model, a
 * material, a particle type to emit, material and cash costs, and a usage kind parsed from text.
 * The constructor does the only parsing. The properties read and replace the stored values, except
 * Particle, which has no setter although its backing field is public.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class Prop
    {
        /// <summary>
        /// Usage kind. The text "Placeable" maps to Visible, and Unknown catches anything the
        /// constructor does not recognise.
        /// </summary>
        public enum PropUsage
        {
            Internal,
            Visible,
            Design,
            Unknown
        }

        private Handle<string> m_name;
        private Handle<string> m_category;
        private Handle<Model> m_model;
        private Handle<Model> m_lodModel;
        private Handle<Material> m_material;

        /// <summary>
        /// The particle to emit from the prop.
        /// </summary>
        public Handle<ParticleType> m_particle;

        private PropUsage m_type;
        /// <summary>
        /// Both costs are stored exactly as passed in; nothing here checks their range or sign.
        /// </summary>
        public int CostMaterial;
        public int CostCash;

        public Prop(Handle<string> name, Handle<string> category, Handle<Model> model, Handle<Model> lodModel,
            Handle<Material> material, Handle<ParticleType> particle, string type, int costMaterial, int costCash)
        {
            m_name = name;
            m_category = category;
            m_model = model;
            m_lodModel = lodModel;
            m_material = material;
            m_particle = particle;

            CostMaterial = costMaterial;
            CostCash = costCash;

            // Matching ignores case and culture, so "design" or "DESIGN" both give Design. A null
            // type or any other string, including "Visible", gives Unknown.
            if (string.Equals(type, "Internal", System.StringComparison.InvariantCultureIgnoreCase))
            {
                m_type = PropUsage.Internal;
            }
            else if (string.Equals(type, "Placeable", System.StringComparison.InvariantCultureIgnoreCase))
            {
                m_type = PropUsage.Visible;
            }
            else if (string.Equals(type, "Design", System.StringComparison.InvariantCultureIgnoreCase))
            {
                m_type = PropUsage.Design;
            }
            else
            {
                m_type = PropUsage.Unknown;
            }
        }

        public Handle<string> Name
        {
            get
            {
                return m_name;
            }
            set
            {
                m_name = value;
            }
        }

        public Handle<string> Category
        {
            get
            {
                return m_category;
            }
            set
            {
                m_category = value;
            }
        }

        public Handle<Model> Model
        {
            get
            {
                return m_model;
            }
            set
            {
                m_model = value;
            }
        }

        public Handle<Model> LODModel
        {
            get
            {
                return m_lodModel;
            }
            set
            {
                m_lodModel = value;
            }
        }

        public Handle<Material> Material
        {
            get
            {
                return m_material;
            }
            set
            {
                m_material = value;
            }
        }

        /// <summary>
        /// Setting Type directly bypasses the text mapping done in the constructor.
        /// </summary>
        public PropUsage Type
        {
            get
            {
                return m_type;
            }
            set
            {
                m_type = value;
            }
        }

        /// <summary>
        /// Read-only here, but m_particle is a public field and can still be reassigned.
        /// </summary>
        public Handle<ParticleType> Particle
        {
            get
            {
                return m_particle;
            }
        }
    }
}
