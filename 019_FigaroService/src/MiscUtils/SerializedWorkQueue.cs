using System;
using System.Threading;
using System.Collections.Generic;

namespace MiscUtils
{
	/// <summary>
	/// Provides basic features for building a serialized thread safe work queue.  Callers will inherit
	/// from this class and create their polymorphic version of QueueWorkItem which will allow a specific
	/// type of workitem to get published to pending queue.
	/// </summary>
	/// <typeparam name="T">The type of work item to enqueue</typeparam>
	public abstract class SerializedWorkQueue<T>
	{
		/// <summary>
		/// Implemented by the polymorphic type for processing a generic work item.
		/// </summary>
		/// <param name="item">Generic work item of the work queue</param>
		protected abstract void ProcessWorkItem( T item );
		/// <summary>
		/// Called by the polymorphic type to allow the base class to throw out a work item
		/// that caused an exception to be thrown when processing a work item.
		/// </summary>
		/// <param name="item">Generic work item of the work queue</param>
		/// <param name="ex">Exception caught from the ProcessWorkItem polymorphic method</param>
		protected abstract void WorkItemFailed( T item, Exception ex );

		private Queue<T> _queue = new Queue<T>();
		private bool _threadRunning;

		/// <summary>
		/// Called by the polymorphic types to add a work item to the queue and kick off the worker thread if it isn't already there.
		/// </summary>
		/// <param name="item">Work item to add to the queue</param>
		public void QueueWorkItem( T item )
		{
			// Enqueueing and the running check share one lock. An item added while a dispatcher is
			// draining is either picked up by it or starts a new one.
			lock ( _queue )	// Immediately lock and queue work item
			{
				_queue.Enqueue( item );

				_StartDispatcher();
			}
		}

		private void _StartDispatcher()
		{
			// Callers must hold the lock on _queue. At most one dispatcher runs at a time, so
			// items are processed one by one in queue order.
			if ( ! _threadRunning )
			{
				_InvokeDispatcher();
				// Setting the flag after queuing the callback is enough, because the callback must
				// take the lock held here before it reads the queue.
				_threadRunning = true;
			}
		}

		/// <summary>
		/// Provides a way for the polymorphic type to have a pause/resume interface
		/// with the work queue.  Pausing happens at the implementation of the ProcessWorkItem.
		/// </summary>
		protected void RestartDispatcher()
		{
			lock ( _queue )
			{
				_StartDispatcher();
			}
		}

		/// <summary>
		/// Create a work item that will be processed in the pending queue.
		/// </summary>
		private void _InvokeDispatcher()
		{
			ThreadPool.QueueUserWorkItem( DispatchEvents );
		}

		/// <summary>
		/// Worker thread polls this method until their are no more events.  From here, dispatcher
		/// terminates and worker thread gets destroyed.
		/// </summary>
		/// <param name="unused">State information of this thread execution (not used).</param>
		private void DispatchEvents( object unused )
		{
			while ( true )
			{
				T evt;
				lock ( _queue )
				{
					// The flag is cleared under the lock, so a producer waiting on the lock will
					// see it false and start a fresh dispatcher.
					if ( _queue.Count == 0 )
					{
						// _queue is empty; don't start any more threads; allow the dispatcher
						// to reload new work items when our lock is unlocked.
						_threadRunning = false;
						return;
					}
					evt = _queue.Dequeue();
				}

				try
				{
					// Processing runs outside the lock, so producers can keep enqueuing during
					// slow items.
					ProcessWorkItem( evt );
				}
				catch ( Exception ex )
				{
					// After a failure this dispatcher stops. Remaining items wait until the next
					// QueueWorkItem or RestartDispatcher call starts another.
					WorkItemFailed( evt, ex );
					break;
				}
			}
			_threadRunning = false;
		}
	}
}
