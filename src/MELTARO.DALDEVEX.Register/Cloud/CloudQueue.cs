/*
 * Keeps entries in ascending sequence-number order, so Dequeue and Peek return the lowest number
 * first whatever the insertion order. Every member locks the monitor exposed as QueueMonitor, and
 * each change pulses it so callers waiting on that monitor wake up.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace MELTARO.DALDEVEX.Register.Cloud
{
    internal class CloudQueue
    {
        private readonly object _publicMonitor = new object();
        public object QueueMonitor { get { return _publicMonitor; } }

        private readonly SortedList<uint, CloudQueueEntry> _sortedData = new SortedList<uint, CloudQueueEntry>();

        public long Count
        {
            get
            {
                lock (_publicMonitor)
                {
                    return _sortedData.Count;
                }
            }
        }

        public void Enqueue(CloudQueueEntry cloudQueueEntry)
        {
            lock (_publicMonitor)
            {
                // SortedList.Add throws ArgumentException if an entry with the same sequence
                // number is already queued, and nothing is pulsed in that case.
                _sortedData.Add(cloudQueueEntry.SequenceNumber, cloudQueueEntry);
                System.Threading.Monitor.PulseAll(_publicMonitor);
            }
        }

        public CloudQueueEntry Dequeue()
        {
            lock (_publicMonitor)
            {
                if (_sortedData.Count > 0)
                {
                    // Keys[0] is the smallest key: enqueueing entries numbered 7, 3 and 5 makes
                    // the first Dequeue return 3.
                    var result = _sortedData[_sortedData.Keys[0]];
                    _sortedData.RemoveAt(0);
                    System.Threading.Monitor.PulseAll(_publicMonitor);
                    return result;
                }
                // An empty queue yields null rather than throwing, as Peek does.
                return null;
            }
        }

        public void Clear()
        {
            lock (_publicMonitor)
            {
                _sortedData.Clear();
                System.Threading.Monitor.PulseAll(_publicMonitor);
            }
        }

        public CloudQueueEntry Peek()
        {
            lock (_publicMonitor)
            {
                return _sortedData.Count > 0 ? _sortedData[_sortedData.Keys[0]] : null;
            }
        }
    }
}
