using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// This class fixes all known XNA capabilities when in a reach 
    /// environment. As future bugs are found; modify this class to
    /// accomodate for them.
    /// </summary>
    public struct ReachHack
    {
        /// <summary>
        /// Applies certain capability settings needed for optomized game
        /// performance on XNA. Note this method should be applied as early
        /// in code as possible... arguably place it right near the top of the
        /// Game1.Initialize() method within the XNA framework.
        /// </summary>
        public static void FixXNACaps()
        {
            // Reaches non-public XNA members by name through reflection. If a name does not match
            // the loaded assembly, the lookup returns null and the next call throws.
            Assembly assemblyToUse = Assembly.LoadFrom("Microsoft.Xna.Framework.Graphics.dll");
            // This is how you get at a Type when you can't write it into code.
            Type typeCaps = assemblyToUse.GetType("Microsoft.Xna.Framework.Graphics.ProfileCapabilities");
            // This digs out the static instance of the capability; allowing
            // us to get at it and set the bits in it that we need, to turn
            // what XNA normally needs into what it truly is.
            MethodInfo methodInfo = typeCaps.GetMethod("GetInstance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance);
            // This handle just holds the object reference to the instance
            // of the capabilities framework.
            
            // Arg 1) This is the static instance that will replace the current 
            // graphics profile that is running.  For our purposes it is the 
            // GraphicsProfile framework object, specifically named "Reach".
            object capabilities = methodInfo.Invoke(typeCaps, new object[] {GraphicsProfile.Reach});
            
            // Now we need to fix the capabilties of the currently running hardware. If
            // these aren't fixed; lots of our base assumptions about XNA's capabilities
            // that the code uses won't work, and will characteristically crash the game.
            FixSeparateAlphaBlend(capabilities);
            // Each call writes one field of the Reach capabilities object on its own, so their
            // order does not matter.
            FixMaxRenderTargets(capabilities);
            FixMaxVertexSamplers(capabilities);
            FixValidTextureFormats(capabilities);
            FixMaxTextureSize(capabilities);
            FixMaxCubeSize(capabilities);
        }

        /// <summary>
        /// Because the Capbilities framework is internal to the XNA environment; this
        /// method allows us to set the capability values inside the referenced bit
        /// frame of XNA for the capability we indicate.
        /// </summary>
        internal static void FixSeparateAlphaBlend(object objProfileReach)
        {
            // GetField returns null when no such field exists, and SetValue then throws.
            FieldInfo field = objProfileReach.GetType().GetField("SeparateAlphaBlend", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(objProfileReach, true);
        }

        /// <summary>
        /// Because the Capbilities framework is internal to the XNA environment; this
        /// method allows us to set the capability values inside the referenced bit
        /// frame of XNA for the capability we indicate.
        /// </summary>
        internal static void FixMaxRenderTargets(object objProfileReach)
        {
            FieldInfo field = objProfileReach.GetType().GetField("MaxRenderTargets", BindingFlags.Instance | BindingFlags.NonPublic);
            // SetValue throws ArgumentException unless the boxed int matches the field's type.
            field.SetValue(objProfileReach, 4);
        }

        internal static void FixMaxTextureSize(object objProfileReach)
        {
            FieldInfo field = objProfileReach.GetType().GetField("MaxTextureSize", BindingFlags.Instance | BindingFlags.NonPublic);
            // 4 * 1024 = 4096.
            field.SetValue(objProfileReach, 4 * 1024);
        }

        internal static void FixMaxCubeSize(object objProfileReach)
        {
            FieldInfo field = objProfileReach.GetType().GetField("MaxCubeSize", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(objProfileReach, 4 * 1024);
        }

        internal static void FixMaxVertexSamplers(object objProfileReach)
        {
            FieldInfo field = objProfileReach.GetType().GetField("MaxVertexSamplers", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(objProfileReach, 4);
        }

        /// <summary>
        /// Texture formats must be done in a roundabout way: we go in after XNA has
        /// set up its list of valid formats and add the extra formats we need.
        /// </summary>
        internal static void FixValidTextureFormats(object objProfileReach)
        {
            FieldInfo field = objProfileReach.GetType().GetField("ValidTextureFormats", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance);
            // The list is changed in place, so a second call appends the same formats again.
            List<SurfaceFormat> formats = (List<SurfaceFormat>)field.GetValue(objProfileReach);
            formats.Add(SurfaceFormat.Alpha8);
            formats.Add(SurfaceFormat.Rgba1010102);
            formats.Add(SurfaceFormat.Rg32);
            formats.Add(SurfaceFormat.Rgba64);
            formats.Add(SurfaceFormat.Single);
            formats.Add(SurfaceFormat.Vector2);
            formats.Add(SurfaceFormat.Vector4);
            formats.Add(SurfaceFormat.HalfSingle);
            formats.Add(SurfaceFormat.HalfVector2);
            formats.Add(SurfaceFormat.HalfVector4);
        }
    }
}
