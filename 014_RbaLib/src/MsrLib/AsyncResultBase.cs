/*
 * Base IAsyncResult for derived operations, which call SetCompleted once their work ends.
 * Completion is recorded under a lock on this object, then any wait handle already created is
 * signalled and the callback runs.
 */
using System;
using System.Threading;

namespace MsrLib
{
	/// <summary>
	/// Base class implementation of IAsyncResult.
	/// </summary>
	internal abstract class AsyncResultBase : IAsyncResult
	{
		protected AsyncResultBase(AsyncCallback callback,object state)
		{
			this.callback=callback;
			this.state=state;
		}

		private AsyncCallback callback;
		private object state;
		private bool completedSynchronously;
		private bool completed;

		protected ManualResetEvent waitHandle=null;


		protected void SetCompleted(bool completedSynchronously)
		{
			lock(this)
			{
				// Only the first completion counts; later calls return at once. The callback runs
				// while the lock is still held.
				if(completed)
					return;

				this.completedSynchronously=completedSynchronously;
				completed=true;

				if(waitHandle!=null)
					waitHandle.Set();
				
				if(callback!=null)
					callback(this);
			}
		}

		public object AsyncState
		{ get { return state; } }

		public bool IsCompleted
		{ get { return completed; } }

		public WaitHandle AsyncWaitHandle
		{ get{ return GetAsyncWaitHandle(true); } }

		protected WaitHandle GetAsyncWaitHandle(bool createIfNeeded)
		{
			// quick check outside lock first
			if(waitHandle!=null)
				return waitHandle;

			 lock (this)
			{
				if( (waitHandle==null) & createIfNeeded)
					waitHandle=new ManualResetEvent(completed);

				return waitHandle;
			}
		}

		public bool CompletedSynchronously
		{ get{ return completedSynchronously; } }
	}
}
