/*
 * Lets one thread at a time block on a key object until another thread wakes it. Sleep registers
 * an unsignalled ManualResetEvent under the key inside the lock, then waits outside it and closes
 * it. WakeUp removes and signals that event, and WakeUpAll signals every sleeper and forgets them
 * all. Keys are compared with the dictionary's default equality.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TELSABEX
{
    internal static class ObjectThreadSleep
    {
        /// <summary>
        /// When false, Sleep returns at once without registering anything.
        /// </summary>
        public static bool EnableSleeps = true;

        public static bool IsSleeping(object obj)
        {
            lock (m_events) {
                return m_events.ContainsKey(obj);
            }
        }

        public static void Sleep(object eventObject)
        {
            if (false == EnableSleeps)
                return;

            ManualResetEvent r;
            
            lock(m_events)
            {
                // A second sleeper on the same key throws instead of replacing the first.
                if (m_events.ContainsKey(eventObject))
                {
                    throw new InvalidOperationException("A thread is already sleeping on: \"" + eventObject + "\"");
                }

                r = new ManualResetEvent(false);
                m_events[eventObject] = r;
            }

            // The sleeper closes the event, because WakeUp may signal it before this wait begins.
            r.WaitOne();
            r.Close();
        }

        public static bool WakeUp(object eventObject)
        {
            ManualResetEvent r;
            
            // Initialize local variables
            r = null;

            // Obtain exclusive access to event map
            lock (m_events)
            {
                // Determine if an object is actually asleep
                if (false == m_events.ContainsKey(eventObject))
                {
                    // Returns false when nothing is registered under the key, and nothing is
                    // signalled.
                    return false;
                }
                
                // Get the event object and remove it from our data structure
                r = m_events[eventObject];
                // The entry is removed before signalling, so IsSleeping turns false as the sleeper
                // is released.
                m_events.Remove(eventObject);

                // Awaken the sleeping object
                r.Set();
            }
            
            return true;
        }

        public static void WakeUpAll()
        {
            lock (m_events)
            {
                foreach (KeyValuePair<object, ManualResetEvent> pair in m_events)
                {
                    pair.Value.Set();
                }

                m_events.Clear();
            }
        }

        private static Dictionary<object, ManualResetEvent> m_events = new Dictionary<object,ManualResetEvent>();
    }
}
