/*
 * Per-frame timing in seconds. The GameTime overload reads the step from the framework and caps
 * it, while the float overload advances by a given fixed step.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public struct RunTime
    {
        public float FrameTime;
        public float RealFrameTime;
        public float GameTime;
        public int GameTicks;

        public void Update(GameTime gameTime, float maxDelta)
        {
            ++GameTicks;
            float delta = MathUtil.Saturate((float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.001f);

            // RealFrameTime keeps the uncapped step while FrameTime is capped. For example, a
            // delta of 0.05 with maxDelta 0.033 gives RealFrameTime 0.05 and FrameTime 0.033.
            RealFrameTime = delta;

            if (delta > maxDelta)
                delta = maxDelta;

            FrameTime = delta;

            // GameTime is taken from the framework total, so capping FrameTime does not make it
            // drift.
            GameTime = (float)gameTime.TotalGameTime.TotalMilliseconds * 0.001f;
        }

        public void Update(float frameTime)
        {
            ++GameTicks;
            FrameTime = frameTime;
            GameTime += frameTime;
        }
    }
}
