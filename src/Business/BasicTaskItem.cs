/*
 * Holds one asynchronous job as a delegate, which a queue consumer invokes and awaits later.
 */
using System;
using System.Threading.Tasks;

namespace UploadService.Business
{
    /// <summary>
    /// 队列中的一项异步工作
    /// </summary>
    public class BasicTaskItem
    {
        public BasicTaskItem(Func<Task> work)
        {
            Work = work;
        }

        public Func<Task> Work { get; }
    }
}
