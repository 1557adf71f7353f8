// Stand-in for the maker's Melmeno.Core.Utils library: heap, thread pools, tasks, timer and buffer
// pool built on the framework's PriorityQueue, Task, SemaphoreSlim, Stopwatch and ConcurrentBag.
// It has no metrics, priorities or cancellation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeno.Core.Utils
{
    public static class TimestampUtil
    {
        public const long MaxTimestamp = long.MaxValue;
    }

    /// <summary>
    /// Holds at most capacity items; Put on a full heap returns the greatest item.
    /// </summary>
    public class Heap<T> where T : IComparable<T>
    {
        private readonly int m_Capacity;
        private readonly PriorityQueue<T, T> m_Queue;

        public Heap(int capacity)
        {
            m_Capacity = capacity;
            m_Queue = new PriorityQueue<T, T>(Comparer<T>.Create((x, y) => y.CompareTo(x)));
        }

        public T Put(T item)
        {
            if (m_Queue.Count < m_Capacity)
            {
                m_Queue.Enqueue(item, item);
                return default(T);
            }

            return m_Queue.EnqueueDequeue(item, item);
        }
    }

    public class MetrTask
    {
        private readonly Task m_Task;

        internal MetrTask(Task task)
        {
            m_Task = task;
        }

        /// <summary>
        /// Waits for the tasks (-1: without a time limit); the first exception of a task is thrown
        /// here.
        /// </summary>
        public static void WaitAll(MetrTask[] tasks, int timeoutMs)
        {
            try
            {
                Task.WaitAll(tasks.Select(t => t.m_Task).ToArray(), timeoutMs);
            }
            catch (AggregateException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
            }
        }
    }

    public class MetrTimer
    {
        private readonly Stopwatch m_Stopwatch = Stopwatch.StartNew();

        public override string ToString()
        {
            return m_Stopwatch.Elapsed.ToString();
        }
    }

    /// <summary>
    /// Runs actions on at most the given number of threads at once.
    /// </summary>
    public class MetrThreadPool
    {
        private readonly SemaphoreSlim m_Slots;

        public MetrThreadPool(int threads)
        {
            m_Slots = new SemaphoreSlim(threads);
        }

        /// <summary>
        /// Waits while all threads are busy, then starts the action.
        /// </summary>
        public MetrTask Start(Action action)
        {
            m_Slots.Wait();
            return new MetrTask(Task.Factory.StartNew(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    m_Slots.Release();
                }
            }, TaskCreationOptions.LongRunning));
        }

        public void Execute(Action[] actions, int timeoutMs)
        {
            MetrTask.WaitAll(actions.Select(Start).ToArray(), timeoutMs);
        }
    }

    public class BuffersPool
    {
        private readonly int m_BufferSize;
        private readonly ConcurrentBag<byte[]> m_Buffers = new ConcurrentBag<byte[]>();

        public BuffersPool(int bufferSize)
        {
            m_BufferSize = bufferSize;
        }

        public byte[] Get()
        {
            byte[] buffer;
            return m_Buffers.TryTake(out buffer) ? buffer : new byte[m_BufferSize];
        }

        public void Release(byte[] buffer)
        {
            m_Buffers.Add(buffer);
        }
    }
}
