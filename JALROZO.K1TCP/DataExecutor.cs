/*
 * Batches items from producer threads onto one background consumer thread that passes them to an
 * IDataHandler<T1>. Producers call Enqueue or TryEnqueue, which add to a concurrent queue and set
 * a manual-reset event. The thread started by Start loops: DequeueData copies up to batchCount
 * items into a reused array, and Handle receives them. When nothing is dequeued, Wait resets the
 * event and blocks until the next enqueue sets it again. Handler exceptions go to HandleError and
 * the loop pauses a second before retrying. A backlog grown past maxUnHandle is swapped for an
 * empty queue and reported through HandleOverFlow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JALROZO.K1TCP
{
    /// <summary>
    /// 后台线程处理数据执行。
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    internal class DataExecutor<T1>
    {
        private IDataHandler<T1> dataHandler;

        /// <summary>
        /// 是否已执行
        /// </summary>
        internal bool IsRunning { get; private set; }

        /// <summary>
        /// Not readonly because DequeueData replaces it with a new empty queue when the backlog
        /// exceeds maxUnhandle, which drops every item left in it.
        /// </summary>
        private ConcurrentQueue<T1> unhandledQueue = new ConcurrentQueue<T1>();
        private readonly int maxUnhandle;
        /// <summary>
        /// Reused buffer of batchCount slots. Handle is given Take(count) over this same array, and
        /// the next DequeueData overwrites it.
        /// </summary>
        private readonly T1[] toHandles;
        /// <summary>
        /// Starts unset. Every enqueue sets it, and Wait resets it before blocking, so the consumer
        /// sleeps only while nothing has arrived since the reset.
        /// </summary>
        private readonly ManualResetEventSlim manualResetEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Milliseconds Wait sleeps before blocking so more items can gather into one batch; 0
        /// skips the sleep.
        /// </summary>
        private readonly int minWaitTime = 0;

        /// <summary>
        /// Only stores settings: batchCount sizes toHandles here, while the checks on it and on
        /// maxUnHandle run in Start. A negative batchCount throws from the array allocation.
        /// </summary>
        public DataExecutor(IDataHandler<T1> dataHandler, int batchCount, int maxUnHandle = int.MaxValue,int minWaitTime=0)
        {
            this.dataHandler = dataHandler;
            this.maxUnhandle = maxUnHandle;
            this.minWaitTime = minWaitTime;
            toHandles = new T1[batchCount];
            IsRunning = false;
        }

        public void Start()
        {
            // Rejects a zero batchCount, and any maxUnhandle of 1 or less, before a thread is
            // created.
            if (toHandles.Length == 0)
            {
                throw new ArgumentOutOfRangeException("batchCount is less than 0!!!");
            }
            if (maxUnhandle <= 1)
            {
                throw new ArgumentOutOfRangeException("batchCount is less than 1!!!");
            }

            // A background thread, so it does not keep the process alive.
            var thread = new Thread(Execute)
            {
                IsBackground = true
            };
            thread.Start();
            IsRunning = true;
        }

        public int UnhandledCount => unhandledQueue.Count;

        /// <summary>
        /// batch
        /// </summary>
        /// <param name="list"></param>
        public void Enqueue(IEnumerable<T1> list)
        {
            if (list == null)
            {
                return;
            }
            // Heartbeat messages are filtered out only in this overload; the single-item overloads
            // enqueue them as given.
            foreach (var item in list)
            {
                //不处理HB
                if (item is K1BaseMsg baseMsg && baseMsg.Flag == K1Util.FLAG_HEARTBEAT)
                {
                    continue;
                }
                unhandledQueue.Enqueue(item);
            }
            // Set once after the whole list, so a null list signals nothing, while an empty or
            // all-heartbeat list still wakes the consumer.
            manualResetEvent.Set();
        }

        /// <summary>
        /// 放入队列
        /// </summary>
        /// <param name="data"></param>
        public void Enqueue(T1 data)
        {
            // Ignores maxUnhandle, unlike TryEnqueue; an oversized backlog is handled only later,
            // by DequeueData.
            unhandledQueue.Enqueue(data);
            manualResetEvent.Set();
        }

        /// <summary>
        /// 尝试放入队列
        /// </summary>
        /// <param name="data"></param>
        /// <returns>返回是否放入</returns>
        public bool TryEnqueue(T1 data)
        {
            // Example: with maxUnhandle 1000 and 1000 items queued, the item is refused and false
            // is returned. The event is still set, so the consumer starts draining the backlog.
            if (unhandledQueue.Count >= maxUnhandle)
            {
                //从“挤压中”直接数据流执行时，可立马触发出队
                manualResetEvent.Set();
                return false;
            }
            unhandledQueue.Enqueue(data);

            manualResetEvent.Set();
            return true;
        }

        private void Execute()
        {
            K1TcpLoggerFactory.Logger.LogInfo("start execute data handle:" + dataHandler.GetType().FullName);
            try
            {
                dataHandler.HandleInfo("start execute data handle:" + dataHandler.GetType().FullName);
            }
            catch (Exception ex)
            {

                K1TcpLoggerFactory.Logger.LogInfo(ex.ToString());
            }
            // Never exits; the thread lives until the process ends.
            while (true)
            {                
                try
                {
                    // count is the number of items copied into toHandles; 0 means the queue was
                    // empty at the first TryDequeue.
                    var count = DequeueData();
                    if ( count <= 0)
                    {
                        Wait();
                        continue;
                    };
                    this.dataHandler.Handle(toHandles.Take(count));
                    // Yields 1 ms between batches even while items remain.
                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    try
                    {
                        this.dataHandler.HandleError(ex);
                    }
                    catch (Exception exc)
                    {

                        K1TcpLoggerFactory.Logger.LogInfo(exc.ToString());
                    }
                    Thread.Sleep(1000);//防止出现死循环刷爆了日志                    
                }
            }
        }

        /// <summary>
        /// 几乎不会出现触发等待。
        /// </summary>
        private void Wait()
        {
            // The queue is checked again after the reset because an item enqueued before the reset
            // set the event that Reset just cleared. The second check finds that item instead of
            // blocking on it.
            if(!unhandledQueue.IsEmpty)
            {
                return;
            }
            if (manualResetEvent.IsSet)
            {
                manualResetEvent.Reset();
            }
            if (!unhandledQueue.IsEmpty)
            {
                return;
            }
            if(minWaitTime>0)
            {
                Thread.Sleep(minWaitTime);//减少唤醒增量数据,可能会导致少量数据延时
            }
            if (!unhandledQueue.IsEmpty)
            {
                return;
            }
            // Blocks with no timeout until the next Enqueue or TryEnqueue sets the event.
            if (!manualResetEvent.IsSet)
            {
                manualResetEvent.Wait();
            }
        }

        /// <summary>
        /// Returns early with the index of the first empty slot, so 3 queued items with a batch
        /// size of 10 return 3. Only a full batch reaches the overflow check.
        /// </summary>
        private int DequeueData()
        {
            for (int i = 0; i < toHandles.Length; i++)
            {
                if (!unhandledQueue.TryDequeue(out var item))
                {
                    return i;
                }
                else
                {
                    toHandles[i] = item;
                }
            }

            // 如果该队列超出了挤压上限，则替换队列
            if (maxUnhandle != int.MaxValue)
            {
                // Example: with maxUnhandle 1000 and 1500 items still queued after a full batch,
                // the queue is replaced and 1500 is reported, while the current batch is still
                // handled. int.MaxValue turns the check off.
                if (!unhandledQueue.IsEmpty && unhandledQueue.Count > maxUnhandle)
                {
                    var droppedCount = unhandledQueue.Count;
                    unhandledQueue = new ConcurrentQueue<T1>();
                    try
                    {
                        dataHandler.HandleOverFlow($"unhandled data is overflow(丢弃挤压数据):{droppedCount}");
                    }
                    catch (Exception ex)
                    {

                        K1TcpLoggerFactory.Logger.LogError(ex.ToString());
                    }
                }
            }
            return toHandles.Length;
        }

    }
}
