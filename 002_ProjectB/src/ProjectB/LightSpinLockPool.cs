/*
 * Keeps a fixed pool of 16 LightSpinLock objects handed out in order. AquireLock marks the next
 * unused lock held and advances LockCount, or returns null once all 16 are out. Reset clears the
 * held flags of the locks handed out and starts over from the first. IsHeld reports whether any
 * lock in the pool is held.
 */
namespace ProjectB
{
    public class LightSpinLockPool
    {
        public const int MaxLocks = 16;
        public LightSpinLock[] Locks;
        public int LockCount;

        public LightSpinLockPool()
        {
            Locks = new LightSpinLock[MaxLocks];
            for (int i = 0; i < MaxLocks; i++)
            {
                Locks[i] = new LightSpinLock();
            }
            LockCount = 0;
        }

        public void Reset()
        {
            for (int i = 0; i < LockCount; i++)
            {
                Locks[i].Held = false;
            }
            LockCount = 0;
        }

        public void AquireLock(out LightSpinLock spinLock)
        {
            int current = LockCount;
            if (current < MaxLocks)
            {
                Locks[current].Held = true;
                spinLock = Locks[current];
                LockCount = current + 1;
            }
            else
            {
                spinLock = null;
            }
        }

        public bool IsHeld()
        {
            for (int i = 0; i < MaxLocks; i++)
                if (Locks[i].Held)
                    return true;
            return false;
        }
    }
}
