/*
 * Pushes per-frame camera, sun, light and shadow-distance values into each effect listed in FX,
 * which holds the cloth effect, so these settings are in place before drawing with those effects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Vec = Microsoft.Xna.Framework.Vector3;
using Mat = Microsoft.Xna.Framework.Matrix;
using Rect = Microsoft.Xna.Framework.Rectangle;

namespace ProjectB
{
    internal class RenderHelper
    {

        static Handle<Effect>[] FX = new Handle<Effect>[]{
            new Handle<Effect>("fx_cloth")
        };

        static Handle<string> SunDirection = new Handle<string>("SunDirection");
        static Handle<string> CamDirection = new Handle<string>("CameraDirection");
        static Handle<string> CamUp = new Handle<string>("CameraUp");
        static Handle<string> CamRight = new Handle<string>("CameraRight");
        static Handle<string> ViewSpace = new Handle<string>("ViewSpace");
        static Handle<string> ShadowDist = new Handle<string>("ShadowDist");


        /// <summary>
        /// *** Start Global Settings (before any draw) ***
        /// </summary>
        public static void Update(RunTime runTime, ShaderManager shaders, Vec camDir, Vec camUp, Vec camRight, Vec sunDir, Light light, float shadowDist)
        {
            // Builds a basis from the camera vectors and inverts it for the ViewSpace parameter;
            // XNA's Forward setter stores the negated direction in the third row.
            Mat viewInv = Mat.Identity;
            viewInv.Forward = camDir;
            viewInv.Right = camRight;
            viewInv.Up = camUp;

            Mat.Invert(ref viewInv, out viewInv);

            for (int i = 0; i < FX.Length; i++)
            {
                Shader shader = shaders.Get(FX[i]);

                shader.SetValue(SunDirection, sunDir);
                shader.SetValue(CamDirection, camDir);
                shader.SetValue(CamUp, camUp);
                shader.SetValue(CamRight, camRight);
                shader.SetValue(ShadowDist, shadowDist);
                // The light values go through the LightSet1 property rather than through a named
                // parameter handle.
                shader.LightSet1 = light.LightValues;
                shader.SetValue(ViewSpace, viewInv);
            }
        }
    }
}
