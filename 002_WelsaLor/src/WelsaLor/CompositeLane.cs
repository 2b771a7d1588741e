/*
 * Sends one transaction to several member lanes at once and returns the first answer. The runners
 * keep only lanes found in DispatchableLaneCollection that support the request type. They give
 * each lane a shallow copy of the request under shared cancellation, and await the first finished
 * task. They then cancel, await and reverse the rest through their ReversalTracker. The payment
 * runner gives each lane its own token chained to a master source, and it skips results from
 * cancelled lanes. Public Run methods block on these tasks. The UI helpers forward to the agent
 * dispatcher and log dispatcher errors.
 */
using MsrLib;
using MsrLib.Logging;
using WelsaLor.Transactions;
using WelsaLor.Transactions.PaymentFlow;
using WelsaLor.Util;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelsaLor
{
	public class CompositeLane : IDispatchableLane
	{
		/// <summary>
		/// Member lane configs; only their VirtualLaneId is used, to look up live lanes in the
		/// registry.
		/// </summary>
		private readonly LaneConfig[] _lanes;
		private readonly SusannaLaneLock _lock = new SusannaLaneLock();

		public ConfigHelper Config { get; } = new ConfigHelper(new AppSettingsConfigProvider());

		public CompositeLane(CompositeLaneConfig compositeLane, IMsrLogger logger)
		{
			LaneId = compositeLane.VirtualLaneId;
			Logger = new SusannaLaneLogger(LaneId, logger);
			_lanes = compositeLane.Lanes;
		}

		/// <summary>
		/// Used both as a CancellationToken.Register callback, with the source passed as state, and
		/// called directly in cleanup.
		/// </summary>
		internal static void Abort(object state)
		{
			((CancellationTokenSource)state).Cancel();
		}

		/// <summary>
		/// Runs one transaction on one member lane; AsyncRunTransaction calls it once per lane, on
		/// a pool thread.
		/// </summary>
		internal delegate TransactionResponse RunTransaction(TransactionRequest request, SynolixLane lane);

		private async Task<TransactionResponse> AsyncRunTransaction(RunTransaction runTransaction, TransactionRequest originalRequest)
		{
			#region Filter lanes
			var lanes = new List<SynolixLane>();
			for (int i = 0; i < _lanes.Length; i++)
			{
				// Ids with no registered lane are skipped silently.
				SynolixLane lane = (SynolixLane)DispatchableLaneCollection.GetLane(_lanes[i].VirtualLaneId);
				if (lane != null)
				{
					if (lane.IsSupported(originalRequest.GetTransactionRequestType()))
					{
						lanes.Add(lane);
					}
				}
			}
			// With no usable lane, no task starts and a "3140" error stamped with this composite's
			// LaneId is returned.
			if(lanes.Count <= 0)
			{
				return CreateErrorResponse("E", "3140", ResourceStrings.ResourceStrings.Not_Supported);
			}
			#endregion
			var masterCts = new CancellationTokenSource();
			// Cancelling the caller's token cancels masterCts and so every lane; the using removes
			// this registration when the method ends.
			using (var ctr = originalRequest.CancellationToken.Register(Abort, masterCts))
			{
				var allTasks = new List<Task>();
				var requests = new Dictionary<Task, TransactionRequest>();
				TransactionResponse firstResponse = null;
				try
				{
					foreach (var lane in lanes)
					{
						// Each lane gets its own copy so its token, LaneId and ReversalTracker
						// stay separate; the requests map lets cleanup find the copy that belongs
						// to each task.
						var clonedRequest = originalRequest.ShallowCopy();
						clonedRequest.CancellationToken = masterCts.Token;
						clonedRequest.LaneId = lane.LaneId;
						var transactionTask = Task.Run(() => runTransaction(clonedRequest, lane));
						allTasks.Add(transactionTask);
						requests.Add(transactionTask, clonedRequest);
					}

					// Result rethrows if the winning task faulted; the catch below turns that into
					// an InternalError response.
					Task firstTask = await Task.WhenAny(allTasks);
					firstResponse = ((Task<TransactionResponse>)firstTask).Result;
					// Removing the winner keeps the cleanup loop from reversing its work.
					allTasks.Remove(firstTask);
					// The winner's tracker moves to the caller's request, so the caller can still
					// reverse the accepted result.
					if (requests[firstTask].ReversalTracker != null)
					{
						originalRequest.ReversalTracker = requests[firstTask].ReversalTracker;
					}
				}
				catch (Exception ex)
				{
					firstResponse = CreateErrorResponse("E", ErrorCode.InternalError, ex.Message);
				}
				finally
				{
					// Every losing lane is cancelled and awaited, and anything it recorded is
					// reversed. With three lanes where B answers first, A and C are undone and B's
					// response is returned. Their exceptions are only logged.
					Abort(masterCts);
					foreach (var task in allTasks)
					{
						try
						{
							await task;
						}
						catch (Exception ex)
						{
							Logger.LogMessage(MsrLogLevel.Error, ex.Message);
						}
						requests[task].ReversalTracker?.Reverse();
					}
				}
				return firstResponse;
			}
		}

		private async Task<TransactionResponse> AsyncRunPaymentTransaction(TransactionRequest originalRequest)
		{
			#region Filter lanes
			var lanes = new List<SynolixLane>();
			for (int i = 0; i < _lanes.Length; i++)
			{
				var lane = (SynolixLane)DispatchableLaneCollection.GetLane(_lanes[i].VirtualLaneId);
				if (lane != null)
				{
					if (lane.IsSupported(originalRequest.GetTransactionRequestType()))
					{
						lanes.Add(lane);
					}
				}
			}
			if (lanes.Count <= 0)
			{
				return CreateErrorResponse("E", "3140", ResourceStrings.ResourceStrings.Not_Supported);
			}
			#endregion
			var masterCts = new CancellationTokenSource();
			// Caller cancellation reaches every lane through masterCts, which in turn cancels each
			// lane's own source.
			originalRequest.CancellationToken.Register(Abort, masterCts);
			// Per-lane sources let one lane be cancelled alone while the others keep running; the
			// shared LaneCancelLock receives all of them.
			var individualLaneCts = new Dictionary<SynolixLane, CancellationTokenSource>();
			foreach (var lane in lanes)
			{
				var cts = new CancellationTokenSource();
				individualLaneCts.Add(lane, cts);
				masterCts.Token.Register(Abort, cts);
			}

			var allTasks = new List<Task>();
			var requests = new Dictionary<Task, TransactionRequest>();
			TransactionResponse firstResponse = null;
			try
			{
				var canceller = new LaneCancelLock(individualLaneCts);
				foreach (var lane in lanes)
				{
					var ct = individualLaneCts[lane].Token;
					var clonedRequest = originalRequest.ShallowCopy();
					clonedRequest.CancellationToken = ct;
					clonedRequest.LaneId = lane.LaneId;
					var transactionTask = Task.Run(() => PaymentFlowTransaction.Run(clonedRequest, lane, canceller));
					allTasks.Add(transactionTask);
					requests.Add(transactionTask, clonedRequest);
				}

				// Results from lanes whose token was cancelled are reversed, and waiting continues
				// while tasks remain. With lanes A and B, if cancelled A finishes first it is
				// undone and B's later result is returned. If every lane is cancelled, the last
				// response is returned.
				var futureResult = true;
				while (futureResult)
				{
					Task firstTask = await Task.WhenAny(allTasks);
					firstResponse = ((Task<TransactionResponse>)firstTask).Result;
					allTasks.Remove(firstTask);
					var clonedRequest = requests[firstTask];
					if (clonedRequest.CancellationToken.IsCancellationRequested)
					{
						clonedRequest.ReversalTracker?.Reverse();
					}
					else if (requests[firstTask].ReversalTracker != null)
					{
						originalRequest.ReversalTracker = requests[firstTask].ReversalTracker;
					}
					futureResult = requests[firstTask].CancellationToken.IsCancellationRequested && allTasks.Count != 0;
				}
			}
			catch (Exception ex)
			{
				firstResponse = CreateErrorResponse("E", ErrorCode.InternalError, ex.Message);
			}
			finally
			{
				// Same cleanup as AsyncRunTransaction: cancel, await and reverse whatever is still
				// outstanding.
				Abort(masterCts);
				foreach (var task in allTasks)
				{
					try
					{
						await task;
					}
					catch (Exception ex)
					{
						Logger.LogMessage(MsrLogLevel.Error, ex.Message);
					}
					requests[task].ReversalTracker?.Reverse();
				}
			}
			return firstResponse;
		}

		internal TransactionResponse CreateErrorResponse(string decisionCode, string errorCode, string message)
		{
			return FillErrorResponse(new TransactionResponse(), decisionCode, errorCode, message);
		}

		/// <summary>
		/// Stamps the composite's LaneId, not a member lane's, on the error response.
		/// </summary>
		internal TransactionResponse FillErrorResponse(TransactionResponse trsp, string decisionCode, string errorCode, string message)
		{
			trsp.Decision = decisionCode;
			trsp.ErrorCode = errorCode;
			trsp.Message = message;
			trsp.LaneId = LaneId;
			return trsp;
		}

		/// <summary>
		/// Decision "R" with code "3155" marks types this composite does not handle.
		/// </summary>
		internal TransactionResponse TransactionNotSupported()
		{
			return new TransactionResponse()
			{
				Decision = "R",
				ErrorCode = "3155",
				Message = ResourceStrings.ResourceStrings.Transaction_Not_Supported,
				LaneId = LaneId
			};
		}

		#region Transaction Methods
		/// <summary>
		/// The only runner that works against the composite itself instead of being sent to the
		/// member lanes.
		/// </summary>
		public TransactionResponse RunDccInquiryOnlyTransaction(TransactionRequest request)
		{
			return DccInquiryOnlyTransaction.Run(request, this);
		}

		/// <summary>
		/// Blocks until the lane tasks finish, losers included, because the finally block awaits
		/// them.
		/// </summary>
		public TransactionResponse RunInquiryTransaction(TransactionRequest request)
		{
			return AsyncRunTransaction(InquiryTransaction.Run, request).Result;
		}

		public TransactionResponse RunCreateTokenOnlyTransaction(TransactionRequest request)
		{
			return AsyncRunTransaction(CreateTokenOnlyTransaction.Run, request).Result;
		}

		public TransactionResponse RunForceDeviceUpdateTransaction(TransactionRequest request)
		{
			return TransactionNotSupported();
		}

		public TransactionResponse RunCardTypeIsCheckTransaction(TransactionRequest request)
		{
			return TransactionNotSupported();
		}

		public TransactionResponse RunCardReadTransaction(TransactionRequest request)
		{
			return AsyncRunTransaction(CardReadTransaction.Run, request).Result;
		}

		public TransactionResponse RunGetSignatureTransaction(TransactionRequest request)
		{
			return AsyncRunTransaction(GetSignatureTransaction.Run, request).Result;
		}

		public TransactionResponse RunSupportDeviceInfoTransaction(TransactionRequest request)
		{
			return TransactionNotSupported();
		}

		public TransactionResponse RunSupportDeviceResetTransaction(TransactionRequest request)
		{
			return TransactionNotSupported();
		}
		/// <summary>
		/// Blocks the caller until the payment runner has returned and all losing lanes have been
		/// reversed.
		/// </summary>
		public TransactionResponse RunPaymentFlowTransaction(TransactionRequest request)
		{
			return AsyncRunPaymentTransaction(request).Result;
		}

		public TransactionResponse RunDCCOnDeviceRequest(TransactionRequest request)
		{
			return AsyncRunTransaction(DCCOnDeviceRequest.Run, request).Result;
		}
		#endregion
		/// <summary>
		/// A composite has no single device, so null is returned.
		/// </summary>
		public IMsrDeviceInstance GetCurrentDevice()
		{
			return null;
		}

		public IMsrLogger GetLogger()
		{
			return Logger;
		}

		public int LaneId { get; set; }
		public IMsrLogger Logger { get; set; }
		public SusannaLaneLock Lock => _lock;

		/// <summary>
		/// Does nothing when no dispatcher exists; a disposed or aborted dispatcher is logged
		/// rather than thrown.
		/// </summary>
		public void UpdateUIDeviceState(DeviceState state)
		{
			var dispatcher = SusannaAgent.getDispatcher();
			if (dispatcher == null)
				return;

			try
			{
				dispatcher.UpdateDeviceState(state);
			}
			catch (ObjectDisposedException)
			{
				Logger.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
			}
			catch (System.ServiceModel.CommunicationObjectAbortedException e)
			{
				Logger.LogMessage(MsrLogLevel.Error, "3102" + e.Message);
			}
		}

		public void UpdateUIDCC(string[] DCCInformation)
		{
			var dispatcher = SusannaAgent.getDispatcher();
			if (dispatcher == null)
				return;

			try
			{
				dispatcher.DisplayDCC(DCCInformation);
			}
			catch (ObjectDisposedException)
			{
				Logger.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
			}
			catch(System.ServiceModel.CommunicationObjectAbortedException e)
			{
				Logger.LogMessage(MsrLogLevel.Error, "3102" + e.Message);
			}
		}

		/// <summary>
		/// Returns true only when WriteLogEntry completed; a missing dispatcher is logged and
		/// yields false.
		/// </summary>
		public bool WriteUILogEntry(LogLevel logLevel, string message)
		{
			var successful = false;
			try
			{
				var dispatcher = SusannaAgent.getDispatcher();
				if (dispatcher == null)
				{
					Logger.LogMessage(MsrLogLevel.Error, "Unable to perform DCC: UI is not available.");
					return false;
				}
				dispatcher.WriteLogEntry(logLevel, message);
				successful = true;
			}
			catch (ObjectDisposedException)
			{
				Logger.LogMessage(MsrLogLevel.Error, "Dispatcher was disposed!");
			}
			catch (System.ServiceModel.CommunicationObjectAbortedException e)
			{
				Logger.LogMessage(MsrLogLevel.Error, "3102" + e.Message);
			}
			return successful;
		}
	}
}
