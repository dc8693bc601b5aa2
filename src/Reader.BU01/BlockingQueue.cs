/*
 * Passes replies from the serial event thread to a waiting caller. Enqueue stores an item and sets
 * the event. Dequeue waits up to 2000 ms for one, then throws err_timeout.
 */
using System.Collections;
using System.Resources;
using System.Threading;
namespace Reader.BU01
{
	class BlockingQueue<T>
	{
		private Queue queue = Queue.Synchronized(new Queue())  ;
		private EventWaitHandle waitHandle = new ManualResetEvent(false);
		private ResourceManager rm = new ResourceManager("Reader.BU01.ReaderStrings", typeof(Reader).Assembly);
		public void Enqueue(T item)
		{
			queue.Enqueue(item);
			waitHandle.Set();
		}
		public T Dequeue()
		{
			lock (this)
			{
				if (queue.Count == 0)
				{
					bool result = waitHandle.WaitOne(2000);
					if (result == false)
					{
						throw new ReaderException(rm.GetString("err_timeout"));
					}
				}
				T item = (T)queue.Dequeue();
				// The event is reset only once the queue is empty, so later calls still see
				// remaining items.
				if (queue.Count == 0) waitHandle.Reset();
				return item;
			}
		}
		public void Clear()
		{
			queue.Clear();
			waitHandle.Reset();
		}
	}
}
