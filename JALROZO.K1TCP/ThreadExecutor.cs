/*
 * Runs one background consumer thread that drains a concurrent queue in batches and passes each
 * item to a data callback, sending exceptions to an error callback. Producers call Enqueue from
 * any thread, which adds the item and sets an event. The consumer copies up to batchCount items
 * into a reused array and handles them one by one; when the queue is empty it resets the event and
 * blocks on it. Start launches the thread, whose loop never ends, and as a background thread it
 * does not keep the process alive.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;


namespace JALROZO.K1TCP {
    /// <summary>
    /// 线程执行器
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    class ThreadExecutor<T1> {
        private Action<T1> dataHandler;
        private Action<Exception> exceptionHandler;
        private readonly int maxUnhandle;
        /// <summary>
        /// Reused batch buffer whose length is the batch size; slots past the current count still
        /// hold items from earlier batches.
        /// </summary>
        private readonly T1[] toHandles;
        /// <summary>
        /// 是否在运行
        /// </summary>
        internal bool IsRunning { get; private set; }
        /// <summary>
        /// Not readonly: DequeueData may swap in a fresh queue to drop a backlog.
        /// </summary>
        private ConcurrentQueue<T1> unhandledQueue = new ConcurrentQueue<T1>();
        readonly ManualResetEventSlim manualResetEvent = new ManualResetEventSlim(false);
        readonly int minWaitTime = 0;

        /// <summary>
        /// 构花方法：数据回调函数，异常处理回调函数，批量出列的数量，最大未处理的数量，不处理的最小时间
        /// </summary>
        /// <param name="dataHandler"></param>
        /// <param name="exceptionHandler"></param>
        /// <param name="batchCount"></param>
        /// <param name="maxUnHandle"></param>
        /// <param name="minWaitTime"></param>
        public ThreadExecutor(Action<T1> dataHandler, Action<Exception> exceptionHandler, int batchCount, int maxUnHandle = int.MaxValue,int minWaitTime=0) {
            this.dataHandler = dataHandler;
            this.exceptionHandler = exceptionHandler;
            this.maxUnhandle = maxUnHandle;
            this.minWaitTime = minWaitTime;
            toHandles = new T1[batchCount];
            IsRunning = false;
        }
        /// <summary>
        /// 开始工作
        /// </summary>
        public void Start() {
            // A batchCount of 0 would make DequeueData always return 0, so it is rejected;
            // maxUnhandle must be at least 2.
            if (toHandles.Length <= 0)
                throw new ArgumentOutOfRangeException("batchCount is less than 0!!!");
            if (maxUnhandle <= 1)
                throw new ArgumentOutOfRangeException("batchCount is less than 1!!!");
            var thread = new Thread(new ThreadStart(Execute));
            thread.IsBackground = true;
            thread.Start();
            IsRunning = true;
        }

        /// <summary>
        /// 未处理数量
        /// </summary>
        public int UnhandledCount => unhandledQueue.Count;

        /// <summary>
        /// 进列
        /// </summary>
        /// <param name="data"></param>
        public void Enqueue(T1 data) {
            unhandledQueue.Enqueue(data);
            manualResetEvent.Set();//设置线程工作
        }
        /// <summary>
        /// 清空
        /// </summary>
        public void Clear() {
            while (unhandledQueue.TryDequeue(out T1 t1)) ;
        }

        private void Execute() {
            while (true) {
                try {
                    var count = DequeueData();
                    if (count <= 0) {//没有数据则等待
                        Wait();
                        continue;
                    }
                    // Take(count) limits the loop to the items just dequeued and skips stale
                    // slots.
                    var toHandle = toHandles.Take(count);
                    foreach (var item in toHandle) {
                        //调用处理事件，单条异常不影响本批其余数据
                        try {
                            dataHandler.Invoke(item);
                        }
                        catch (Exception e) {
                            exceptionHandler.Invoke(e);
                        }
                    }
                    Thread.Sleep(1);
                }
                catch (Exception e) {
                    // Reached when dequeuing or waiting throws, or when the error callback itself
                    // throws; the one-second pause stops a repeating failure from spinning the
                    // loop.
                    exceptionHandler.Invoke(e);
                    Thread.Sleep(1000); //遇到异常睡眠一会
                }
            }
        }
        /// <summary>
        /// 等待，如果队列有数据，则不需要等待
        /// </summary>
        private void Wait() {
            //如果有数据，则继续执行
            if (!unhandledQueue.IsEmpty)
                return;
            //如果没有数据，则重置
            if (manualResetEvent.IsSet) {
                // Resetting only after seeing an empty queue, then checking again, closes a gap:
                // an Enqueue that lands around the Reset is either seen by the next check or its
                // Set comes after the Reset and releases the wait.
                manualResetEvent.Reset();
            }

            //如果有数据，则继续执行
            if (!unhandledQueue.IsEmpty)
                return;
            //有等待间隔，则等待间隔时间
            if (minWaitTime > 0)
                Thread.Sleep(minWaitTime);
            //如果有数据，则继续执行
            if (!unhandledQueue.IsEmpty)
                return;

            // After the optional minWaitTime pause, the thread blocks until the next Enqueue sets
            // the event.
            if (!manualResetEvent.IsSet) {
                manualResetEvent.Wait();//等待
            }
        }

        /// <summary>
        /// 获取数据，并批量返回实际获取数量
        /// </summary>
        /// <returns></returns>
        private int DequeueData() {
            for (var i = 0; i < toHandles.Length; i++) {
                if (!unhandledQueue.TryDequeue(out var t1))
                    return i;
                toHandles[i] = t1;
            }
            // The backlog is trimmed only after a full batch. With batchCount 5000 and maxUnhandle
            // 10000, if 10001 items remain after taking 5000, the queue is replaced with an empty
            // one and those items are never handled.
            if (maxUnhandle != int.MaxValue && !unhandledQueue.IsEmpty && unhandledQueue.Count > maxUnhandle) {
                //如果未处理的数据数量大于最大设置，则清空
                unhandledQueue = new ConcurrentQueue<T1>();
            }
            return toHandles.Length;
        }
    }
}
