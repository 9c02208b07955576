/*
 * Holds a Held flag marking the lock as taken; Release clears it.
 */
namespace ProjectB
{
    public class LightSpinLock
    {
        public bool Held;

        public LightSpinLock()
        {
            Held = false;
        }

        public void Release()
        {
            Held = false;
        }
    }
}
