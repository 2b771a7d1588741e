/*
 * Processes queued items one at a time, in arrival order, on a thread-pool thread, with at most
 * one dispatcher started while _threadRunning is set. That flag is checked under the queue lock to
 * decide whether enqueuing must start a dispatcher, and the dispatcher clears it when the queue is
 * empty.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace WelsaLor.Utilities
{
   public abstract class SerializedWorkQueue<T>
   {
      private Queue<T> _queue = new Queue<T>();
      private bool _threadRunning;

      public void QueueWorkItem(T item)
      {
         lock (_queue)
         {
            _queue.Enqueue(item);
            _StartDispatcher();
         }
      }

      protected abstract void ProcessWorkItem(T item);
      protected abstract void WorkItemFailed(T item, Exception ex);

      private void _StartDispatcher()
      {
         if (!_threadRunning)
         {
            _InvokeDispatcher();
            _threadRunning = true;
         }
      }

      protected void RestartDispatcher()
      {
         lock (_queue)
         {
            _StartDispatcher();
         }
      }

      private void _InvokeDispatcher()
      {
         ThreadPool.QueueUserWorkItem(DispatchEvents);
      }

      private void DispatchEvents(object unused)
      {
         while (true)
         {
            T item;
            lock (_queue)
            {
               if (_queue.Count == 0)
               {
                  _threadRunning = false;
                  return;
               }

               item = _queue.Dequeue();
            }

            try
            {
               ProcessWorkItem(item);
            }
            catch (Exception ex)
            {
               // After a failure the dispatcher stops, and the remaining items wait until the next
               // QueueWorkItem or RestartDispatcher call starts a new one.
               WorkItemFailed(item, ex);
               break;
            }

         }

         _threadRunning = false;
      }
   }
}
