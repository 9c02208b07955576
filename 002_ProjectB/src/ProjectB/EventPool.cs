/*
 * Keeps a ring of 16 ManualResetEvents that all start signaled. NextEventWait unsignals the next
 * one and hands it out, and Wait blocks until every event is signaled again.
 */
using System.Threading;

namespace ProjectB
{
    public class EventPool
    {
        public const int MaxEvents = 16;
        public ManualResetEvent[] Events;
        public int EventCount;

        public EventPool()
        {
            Events = new ManualResetEvent[MaxEvents];
            for (int i = 0; i < MaxEvents; i++)
            {
                Events[i] = new ManualResetEvent(true);
            }
            EventCount = 0;
        }

        public void Reset()
        {
            for (int i = 0; i < MaxEvents; i++)
            {
                Events[i].Set();
            }
            EventCount = 0;
        }

        public ManualResetEvent CurrentEvent
        {
            // Index EventCount is the slot the next NextEventWait call will hand out, not the last
            // one handed out.
            get { return Events[EventCount]; }
        }

        /// <summary>
        /// At EventCount 15, current is 15 and the count reaches 16, so it first waits on all
        /// events, wraps to 0, then resets and returns event 15. This keeps a slot from being
        /// reused while still unsignaled.
        /// </summary>
        public void NextEventWait(out ManualResetEvent eventOut)
        {
            int current = EventCount;
            EventCount++;
            if (EventCount >= MaxEvents)
            {
                WaitHandle.WaitAll(Events);
                EventCount = 0;
            }
            Events[current].Reset();
            eventOut = Events[current];
        }

        /// <summary>
        /// Blocks only if events were handed out since the last wrap or wait.
        /// </summary>
        public void Wait()
        {
            if (EventCount > 0)
            {
                WaitHandle.WaitAll(Events);
                EventCount = 0;
            }
        }

        /// <summary>
        /// True only if every handle is closed or invalid.
        /// </summary>
        public bool IsClosed()
        {
            for (int i = 0; i < MaxEvents; i++)
            {
                if (Events[i].SafeWaitHandle.IsClosed == false && Events[i].SafeWaitHandle.IsInvalid == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
