/*
 * Runs async delegates one at a time through a single-slot SemaphoreSlim, and each caller awaits
 * its own delegate's result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlviRel.Helpers
{
	public class TaskQueue
	{
		private readonly SemaphoreSlim semaphore;
		public TaskQueue()
		{
			this.semaphore = new SemaphoreSlim(1);
		}

		public async Task<T> Enqueue<T>(Func<Task<T>> task)
		{
			await this.semaphore.WaitAsync();
			try
			{
				return await task();
			}
			finally
			{
				// Releasing in finally keeps a delegate that throws from blocking every later
				// caller.
				this.semaphore.Release();
			}
		}

		public async Task Enqueue(Func<Task> task)
		{
			await this.semaphore.WaitAsync();
			try
			{
				await task();
			}
			finally
			{
				this.semaphore.Release();
			}
		}
	}
}
