using System;
using System.Collections.Generic;
using System.Linq;

namespace com.calvidor.safe.tcplink.vo
{
    // Thread safe message queue
    public class InnerMsgQ<T>
    {
        private System.String mQId = null;
        private System.Collections.Generic.Queue<T> q = new System.Collections.Generic.Queue<T>();

        public InnerMsgQ(System.String id)
        {
            mQId = id;
        }

        public System.String getQId()
        {
            return mQId;
        }

        // Called for cleanup all messages in the queue
        public void cleanup()
        {
            lock (q)
            {
                q.Clear();
            }
        }

        // Add message to the queue from Tail
        public void Enqueue(T element)
        {
            // Pulse wakes at most one waiting consumer per element, so each enqueued item can
            // release exactly one blocked Dequeue.
            lock (q)
            {
                q.Enqueue(element);
                System.Threading.Monitor.Pulse(q);
            }
        }

        // The Thread will hang up until new message are available in the queue
        public T Dequeue(int timeout)
        {
            lock (q)
            {
                // A timed Wait has no loop: after a timeout or a wake whose item another thread
                // already took, the queue can still be empty here.
                if (q.Count == 0)
                {
                    // A timeout of zero means wait with no time limit, until an item is there.
                    if (timeout == 0)
                    {
                        while (q.Count == 0)
                        {
                            System.Threading.Monitor.Wait(q);
                        }
                    }
                    else
                    {
                        System.Threading.Monitor.Wait(q, timeout);
                    }
                }
                // if the queue size is 0, means some event happen to let wait() over
                if (q.Count > 0)
                {
                    return q.Dequeue();
                }
                // Returns default(T) when nothing arrived, which is null for reference types, so
                // callers must check the result.
                return default(T);
            }
        }

        public int getQSize()
        {
            return q.Count;
        }
    }
}
