/*
 * Overloads of ContinueWith that run the continuation on a chosen TaskScheduler. They pass no
 * cancellation token and no options, so the continuation runs however the task ended: completed,
 * faulted or cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace CALTADEX.Kit
{
	public static class TLEXT_Task
	{
		public static Task continue_on(this Task task, TaskScheduler scheduler, Action<Task> completion)
		{
			return task.ContinueWith(completion, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		public static Task continue_on<T>(this Task<T> task, TaskScheduler scheduler, Action<Task<T>> completion)
		{
			return task.ContinueWith(completion, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		public static Task continue_on<T>(this Task<T> task, TaskScheduler scheduler, Action<T> completion)
		{
			// Reading t.Result on a faulted or cancelled task throws an AggregateException inside
			// the continuation, so the returned task faults and completion is never called.
			return task.ContinueWith( t=>completion( t.Result ), CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		public static Task<U> continue_on<T, U>(this Task<T> task, TaskScheduler scheduler, Func<Task<T>, U> completion)
		{
			return task.ContinueWith(completion, CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}

		public static Task<U> continue_on<T, U>(this Task<T> task, TaskScheduler scheduler, Func<T, U> completion)
		{
			return task.ContinueWith(t => completion(t.Result), CancellationToken.None, TaskContinuationOptions.None, scheduler);
		}
	}
}
