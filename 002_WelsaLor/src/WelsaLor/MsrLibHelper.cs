using System.Threading;

using MsrLib;
using MsrLib.Logging;

using WelsaLor.ResourceStrings;

// ReSharper disable validate format strings

namespace WelsaLor
{
	public class SingleEventOperationResult
	{
		public MsrOperationEventArgs Event;
		public bool Timeout;
	}

	public static class MsrLibHelper
	{
		/// <summary>
		/// Runs on the cancellation callback, possibly after the operation has finished, so
		/// exceptions from Abort are swallowed.
		/// </summary>
		internal static void AbortOperation(object state)
		{
			try
			{
				((IMsrOperation)state).Abort(ResourceStrings.ResourceStrings.Cancel_Requested);
			}
			catch
			{
				// intentionally ignored (can throw based on racing execution).
			}
		}
		public static SingleEventOperationResult RunSingleEventOperation(IMsrOperation op, CancellationToken cancelToken, int timeout, IMsrLogger logger)
		{
			// Disposing the registration at the end stops a later cancel from aborting an
			// operation that has already returned.
			using (CancellationTokenRegistration cancelRegistration = cancelToken.Register(AbortOperation, op))
			{
				var result = new SingleEventOperationResult();
				// Keeps the first event, then any later event that is not informational; an informational
				// one (such as the closing DeviceIdle) never replaces an earlier event.
				op.Event += (sender, e) =>
				{
					if (result.Event == null || e.NotificationType != MsrEventNotificationType.Informational)
					{
						result.Event = e;
					}
				};
				op.Begin();
				MsrOperationRunResult runResult = op.Run(null, timeout, true);
				if (runResult == MsrOperationRunResult.Timeout)
				{
					result.Timeout = true;
					op.Abort(ResourceStrings.ResourceStrings.Timeout);
					// After Abort, running again for up to 5000 ms lets the operation process the
					// abort before the result is returned.
					if (op.Run(null, 5000, true) == MsrOperationRunResult.Timeout)
						logger.LogMessage(MsrLogLevel.Warning, "Timed out waiting for abort to process");
				}
				else if (runResult == MsrOperationRunResult.Canceled)
				{
					op.Abort(ResourceStrings.ResourceStrings.Canceled);
					if (op.Run(null, 5000, true) == MsrOperationRunResult.Timeout)
						logger.LogMessage(MsrLogLevel.Warning, "Timed out waiting for abort to process");
				}
				return result;
			}
		}
	}
}
