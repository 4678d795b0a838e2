using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace UploadService.Business
{
    /// <summary>
    /// 有界缓冲的任务队列：一个后台消费者依次执行并等待每一项
    /// </summary>
    public class BoundedBufferTaskQueue<T> where T : BasicTaskItem
    {
        private const int Capacity = 1000;

        private readonly BlockingCollection<T> _buffer = new BlockingCollection<T>(Capacity);

        /// <summary>
        /// Adds an item, blocking while the buffer is full.
        /// </summary>
        public void Add(T item)
        {
            _buffer.Add(item);
        }

        /// <summary>
        /// Starts the one background consumer.
        /// </summary>
        public void Start()
        {
            Task.Run(async () =>
            {
                foreach (var item in _buffer.GetConsumingEnumerable())
                {
                    try
                    {
                        await item.Work();
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"执行队列任务时出错，原因为{e}");
                    }
                }
            });
        }
    }
}
