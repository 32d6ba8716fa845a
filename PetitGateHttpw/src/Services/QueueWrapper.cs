using System.Collections.Generic;

namespace PetitGateHttpw.Services
{
    /// <summary>
    /// One FIFO queue of QueueContextProcess, under a lock as ValueStores is.
    /// </summary>
    class QueueWrapper
    {
        private Queue<QueueParam> queue = new Queue<QueueParam>();
        private object lockObj = new object();

        public void AddQueue(QueueParam param)
        {
            lock (lockObj)
            {
                queue.Enqueue(param);
            }
        }

        /// <summary>
        /// Takes out the oldest item, or null when the queue is empty.
        /// </summary>
        public QueueParam ReadQueue()
        {
            lock (lockObj)
            {
                return queue.Count > 0 ? queue.Dequeue() : null;
            }
        }
    }
}
