using System;
using System.Threading;

namespace MiscUtil
{
	/// <summary>
	/// Base for IAsyncResult implementations. Completion is one-way: only the first SetCompleted
	/// call counts.
	/// </summary>
	public abstract class AsyncResultBase : IAsyncResult
	{
		readonly object _owner;
		readonly AsyncCallback callback;
		readonly object state;

		bool completedSynchronously;
		bool completed;

		protected ManualResetEvent waitHandle;

		/// <summary>
		/// Lets an End method reject an IAsyncResult that some other owner returned, using a
		/// reference comparison.
		/// </summary>
		public void VerifyOwner(object obj) {
			if (obj != _owner)
				throw new InvalidOperationException("The provided AsyncResult object does not belong to this object");
		}

		protected AsyncResultBase(object owner, AsyncCallback callback, object state) {
			_owner = owner;
			this.callback = callback;
			this.state = state;
		}


		protected void WaitUntilCompleted() {
			// And if we're completed, don't spend any extra wait time!
			if (completed)
				return;

			// Now, *if* the operation is asynchronous, wait for it to complete, because the
			// user is trying to call the End method synchronously!
			_WaitForCompleteSignal();
		}

		protected virtual void _WaitForCompleteSignal() {
			this.AsyncWaitHandle.WaitOne();
		}

		/// <summary>
		/// The callback runs inside the lock and on the completing thread, so a callback that
		/// blocks on another thread taking this lock can deadlock.
		/// </summary>
		protected void SetCompleted(bool completedSynchronously) {
			lock (this) {
				if (completed)
					return;

				this.completedSynchronously = completedSynchronously;
				this.completed = true;

				// The handle is signalled only if it already exists; a handle created later starts
				// signalled because it is built from the completed flag.
				if (this.waitHandle != null)
					this.waitHandle.Set();

				if (this.callback != null)
					this.callback(this);
			}
		}

		public object AsyncState => this.state;

		public bool IsCompleted => this.completed;

		/// <summary>
		/// Gets a wait handle. This will create a wait handle if it hasn't been created
		/// yet. Race conditions are prevented with the lock on this (Because I don't want
		/// to create a new object just for this purpose)
		/// </summary>
		public WaitHandle AsyncWaitHandle => this.GetAsyncWaitHandle(true);

		/// <summary>
		/// Gets the async wait handle
		/// </summary>
		/// <param name="createIfNeeded">If <see langword="true"/> it creates the wait handle if it doesn't
		/// exist yet</param>
		/// <returns>The raw async wait handle</returns>
		protected WaitHandle GetAsyncWaitHandle(bool createIfNeeded) {
			// If we already have a wait handle, return it
			if (this.waitHandle != null)
				return this.waitHandle;

			lock (this) {
				// Checking again inside the lock keeps two racing callers from each creating an
				// event; with createIfNeeded false, this can return null.
				if (this.waitHandle == null & createIfNeeded)
					this.waitHandle = new ManualResetEvent(this.completed);

				return this.waitHandle;
			}
		}

		public bool CompletedSynchronously => this.completedSynchronously;
	}

	/// <summary>
	/// Exposes the protected completion members so that code outside a subclass can drive
	/// completion.
	/// </summary>
	public abstract class PublicAsyncResultBase : AsyncResultBase
	{
		protected PublicAsyncResultBase(object owner, AsyncCallback callback, object state) :
			base(owner, callback, state) { }

		public void WaitUntilCompleted() {
			base.WaitUntilCompleted();
		}

		public void SetCompleted(bool completedSynchronously) {
			base.SetCompleted(completedSynchronously);
		}

		public WaitHandle GetAsyncWaitHandle(bool createIfNeeded) {
			return base.GetAsyncWaitHandle(createIfNeeded);
		}
	}
}
