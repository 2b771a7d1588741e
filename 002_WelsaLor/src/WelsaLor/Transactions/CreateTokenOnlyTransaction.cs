/*
 * Turns a card read into a token without taking a payment. Run validates its arguments, starts the
 * hybrid POS request and checks that a device is attached before calling GetToken. GetToken takes
 * the token type from the request or the "tokenType" setting. It opens a card-read operation,
 * attaches a SusannaAgentTokenRequestor to its events, and runs it under the lane timeout, with
 * cancellation wired to abort the operation. It builds the response from what the requestor
 * collected. A token longer than four characters counts as success, except the literal "ERROR",
 * which is an offline refusal. Shorter values are treated as error codes.
 */
using System;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor.ResourceStrings;
using WelsaLor.Utilities;

namespace WelsaLor.Transactions
{
    internal static class CreateTokenOnlyTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (lane == null)
            {
                throw new ArgumentNullException(nameof(lane));
            }

            // Clearing is requested when StartHybridPosRequest returns false. It later blanks the
            // four display lines during the read.
            var clearLines = !lane.StartHybridPosRequest();
            var device = lane.GetCurrentDevice();
            if (device == null || device.Disconnected)
            {
                return lane.GetDeviceDetachedResponse();
            }

            return GetToken(request, lane, clearLines);
        }

        internal static TransactionResponse GetToken(TransactionRequest request, SynolixLane lane, bool clearLines)
        {
            if (string.IsNullOrEmpty(request.TokenType))
            {
                // The type taken from configuration is written back into the request, and the
                // requestor receives that request.
                lane.Logger.LogMessage(MsrLogLevel.Warning, "TokenType was not set in the reqest, attempting to fall back to configuration");

                request.TokenType = lane.Config.GetStringSetting("tokenType");
                if (string.IsNullOrEmpty(request.TokenType))
                {
                    return lane.FillErrorResponse("R", "3140", ResourceStrings.ResourceStrings.Token_Type_Not_Specified);
                }
            }

            var response = new TransactionResponse();

            try
            {
                lane.UpdateUIDeviceState(DeviceState.AwaitingSwipe);

                var readOpt = new CardReadOptions
                {
                    ForcedEntryMode = request.EntryMode
                };

                if (clearLines)
                    readOpt.DisplayLines = new[] { "", "", "", "" };

                // GetToken is internal and can be called without Run, so it looks the device up
                // again itself.
                var dev = lane.FindDevice(true);
                if (dev == null)
                {
                    return lane.GetDeviceDetachedResponse();
                }

                var op = dev.OpenCardReadOperation(readOpt);
                var tokenRequestor = new SusannaAgentTokenRequestor(lane.Logger, lane.Config, request.TokenType, request, dev);
                // Subscribed before Begin, so the requestor receives the operation's events from
                // the start.
                op.Event += tokenRequestor.CardRead_Event;
                op.Begin();

                var laneTimeout = lane.Config.GetIntSetting("laneTimeout", 90) * 1000;

                MsrOperationRunResult runResult;
                // Cancelling the request aborts the operation. The registration is disposed once
                // Run returns, so a later cancel does not touch the finished operation.
                using (var cancelReg = request.CancellationToken.Register(MsrLibHelper.AbortOperation, op))
                {
                    runResult = op.Run(null, laneTimeout, true);
                }

                // The length test separates real tokens from short codes left by the requestor.
                // Example: "3125" (4 characters) falls through, and with no failed Result it
                // becomes the ErrorCode. "ERROR" (5 characters) passes and is caught just below.
                if (!string.IsNullOrEmpty(tokenRequestor.token) && tokenRequestor.token.Length > 4)
                {
                    // The response is a refusal with code 3022. It carries the card details but no
                    // token.
                    if (tokenRequestor.token.Equals("ERROR"))
                    {
                        response.Message = ResourceStrings.ResourceStrings.Operation_Not_Allowed_In_Offline_Mode;
                        response.ResponseCardData = tokenRequestor._cdb;
                        response.MaskedCardNumber = tokenRequestor._maskedCardNumber;
                        response.NameOnCard = tokenRequestor._nameOnCard;
                        response.ExpiryDate = tokenRequestor.CardExpirationDate;
                        response.EntryMode = tokenRequestor.EntryMode;
                        response.Decision = LaneValues.R;
                        response.ErrorCode = "3022";
                        return response;
                    }

                    response.Message = ResourceStrings.ResourceStrings.Token_Returned;
                    response.RequestId = tokenRequestor.RequestId;
                    response.Token = tokenRequestor.token;
                    response.LaneId = request.LaneId;
                    response.Decision = LaneValues.A;
                    response.TokenExpiration = tokenRequestor._expiryDate;
                    response.ErrorCode = tokenRequestor._errorcode;
                    response.MaskedCardNumber = tokenRequestor._maskedCardNumber;
                    response.NameOnCard = tokenRequestor._nameOnCard;
                    response.ExpiryDate = tokenRequestor.CardExpirationDate;
                    response.EntryMode = tokenRequestor.EntryMode;

                    // The card brand is returned only when "CompReturnCardBrand" is on, which is
                    // the default.
                    if (lane.Config.GetBoolSetting("CompReturnCardBrand", true))
                    {
                        response.Brand = tokenRequestor.Brand;
                    }
                }
                else if (runResult == MsrOperationRunResult.Canceled
                    || runResult == MsrOperationRunResult.Timeout)
                {
                    tokenRequestor.UpdateUIDeviceState(DeviceState.LaneTimeout);
                    tokenRequestor.UpdateUIDeviceState(DeviceState.Closed);
                    op.RequestAbort(ResourceStrings.ResourceStrings.Lane_Timeout);
                    response.Decision = LaneValues.E;
                    response.Message = ResourceStrings.ResourceStrings.Lane_Timeout;
                    response.ErrorCode = "3030";
                }
                else
                {
                    // A failed operation result takes priority over any short code in token and is
                    // mapped through GetResultMessage.
                    if (tokenRequestor.Result.HasValue
                        && tokenRequestor.Result.Value != MsrOperationResult.Success)
                    {
                        var resultResponse = GetResultMessage(tokenRequestor.Result.Value);
                        response.Message = resultResponse.Message;
                        response.Token = null;
                        response.Decision = LaneValues.R;
                        response.LaneId = request.LaneId;
                        response.ErrorCode = resultResponse.ErrorCode;
                    }
                    else if (!string.IsNullOrEmpty(tokenRequestor.token))
                    {
                        response.Message = tokenRequestor.FreewayMessage;
                        // The first letter of the host decision is used, and the short token value
                        // becomes the error code.
                        response.Decision = tokenRequestor.FreewayDecision.Substring(0, 1);
                        response.Token = null;
                        response.LaneId = request.LaneId;
                        response.ErrorCode = tokenRequestor.token;
                    }
                    else
                    {
                        response.Message = ResourceStrings.ResourceStrings.Invalid_Or_Expired_Card;
                        response.Token = null;
                        response.Decision = LaneValues.R;
                        response.LaneId = request.LaneId;
                        response.ErrorCode = "3123";
                    }
                }

                // Every path that reaches this line sets EntryMode from the requestor.
                response.EntryMode = tokenRequestor.EntryMode;

                return response;
            }
            catch (MsrDeviceBusyException)
            {
                // A busy device gives decision "E" and code 3141, with an upper-case message.
                lane.UpdateUIDeviceState(DeviceState.DeviceBusy);
                response.Token = null;
                return lane.FillErrorResponse(response, LaneValues.E, "3141", ResourceStrings.ResourceStrings.Device_Busy.ToUpper());
            }
            catch (Exception ex)
            {
                lane.UpdateUIDeviceState(DeviceState.TokenError);
                // Logs the message followed by the inner exception, and returns a "R" response
                // with code 3123.
                lane.Logger.LogMessage(MsrLogLevel.Error, ex.Message + ex.InnerException);
                response.Token = null;
                return lane.FillErrorResponse(response, LaneValues.R, "3123", ResourceStrings.ResourceStrings.Token_Exception.ToUpper());
            }
        }

        /// <summary>
        /// Pairs a display message with the error code returned by GetResultMessage.
        /// </summary>
        private readonly struct ResultResponse
        {
            internal readonly string Message;
            internal readonly string ErrorCode;

            internal ResultResponse(string message, string errorCode)
            {
                Message = message;
                ErrorCode = errorCode;
            }
        }

        /// <summary>
        /// Maps failed operation results to messages and codes. Comms failure and disconnect share
        /// 3121, while a switched-out device has the same text as a disconnect but code 3130. Any
        /// result not listed, including Success, maps to 3135.
        /// </summary>
        private static ResultResponse GetResultMessage(MsrOperationResult result)
        {
            switch (result)
            {
                case MsrOperationResult.UserCancel:
                    return new ResultResponse(ResourceStrings.ResourceStrings.User_Cancel, "3133");
                case MsrOperationResult.Aborted:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Aborted, "3137");
                case MsrOperationResult.ErrorOperationAlreadyInProgress:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Device_Busy, "3141");
                case MsrOperationResult.ErrorDeviceCommsFailure:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Device_Error, "3121");
                case MsrOperationResult.ErrorDeviceDisconnected:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Device_Was_Removed, "3121");
                case MsrOperationResult.ErrorDeviceSwitchedOut:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Device_Was_Removed, "3130");
                case MsrOperationResult.ErrorCardParseFailure:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Bad_Card_Read, "3127");
                default:
                    return new ResultResponse(ResourceStrings.ResourceStrings.Error, "3135");
            }
        }
    }
}
