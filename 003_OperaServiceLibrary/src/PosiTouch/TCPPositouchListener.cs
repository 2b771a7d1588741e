using System;
using System.Threading;
using System.Net.Sockets;
using System.Text;
using System.IO;

using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// Reads messages one after another off a single connection and gives each to the thread pool,
    /// so replies can go back in a different order than the requests came in.
    /// </summary>
    class TCPPositouchListener : TcpListenerService
    {
        protected override void ProcessWorkItem(HttpRequestContext context)
        {
            Thread.CurrentThread.Name = context.Stream.RemoteEndPoint.ToString();

            context.entry = new LogEntry("Positouch", "LogEntry");
            context.Logger = logger;

            PCCMessageManager mm = new PCCMessageManager();
            IMessageStream stream = mm.GetStream(context.Stream.Stream);

            try 
            {
                for (; ; )
                {
                    // A null message means the stream has ended and ends this connection's loop.
                    IMessage received = stream.GetMessage(null); if (received == null) break;

                    ThreadPool.QueueUserWorkItem( o =>
                    {
                        SendMessageToRequestProcessor(context, received, stream);
                    } );
                }
            }
            catch (Exception ex)
            {
                context.entry.LogMessageAndEmit(context.Logger, ex);
            }
        }

        /// <summary>
        /// Runs on a pool thread. After the raw request is logged, it replaces context with a fresh
        /// one, so this handler does not keep writing into the log entry it was handed.
        /// </summary>
        private void SendMessageToRequestProcessor(HttpRequestContext context, IMessage message, IMessageStream messageSender)
        {
            PosiTouchPOSRequest request = null;
            POSResponse response = null;

            try
            {
                context.entry.LogMessage("RawPositouchrequest", Ascii.FromBinary(message.RawMessage, EncodeMode.Printable), false, true);
                context.Logger.EndMessage(context.entry);

                // We logged the the entry, start a new one for the actual processing.
                context.entry = new LogEntry("Positouch", "LogEntry");

                context = new HttpRequestContext("Positouch", "Positouch");
                context.Title = entryTitle;
                context.Logger = logger;
                context.entry = new LogEntry(entryTitle, "LogEntry");

                PCCCreditMessage creditMessage = new PCCCreditMessage(message);
                request = creditMessage.CreateFCCRequest();

                response = WelsaLor.Utilities.ConvertEx.ConvertToPosResponse(Post(context, request));

                // The tip follow-up is sent only after an approval. Its response then replaces the
                // first one, so a failed follow-up turns the reply to the POS into that failure.
                if (response.Decision == "A")
                {
                    // We got an approved transaction.  Check that we are going to want to do a tip adjust
                    // at some point in time after this.

                    PosiTouchPOSRequest followupRequest = creditMessage.GetFollowupRequest();
                    if (followupRequest != null)
                    {
                        // Void half of the process has to not throw exceptions for the tip adjust
                        // to work.  Thus its totally possible to end up with a timeout.  To work
                        // around this, if we somehow end up with a declined transaction, just
                        // generate an erro message in the log.  This is will be annoying, but the
                        // alternative is a couple guests being charged for their tips, and then
                        // getting charged a second time for those tips.
                        response = WelsaLor.Utilities.ConvertEx.ConvertToPosResponse(
                            Post(context, followupRequest));

                        // A failed follow-up is only logged, not retried, so the logged request id
                        // is needed to capture the tip by hand.
                        if (response.Decision != "A")
                        {
                            context.entry.LogMessage("Positouch tip failure", "Massive failure in the tip adjust.  Need to be capured manually or this money will be lost.  Request ID is: " + followupRequest.request.RequestId, false, true);
                        }
                    }
                }
                
                PCCCreditReply reply = new PCCCreditReply(creditMessage);
                reply.ApplyPosResults(response, request);
                IMessage outgoing = reply.BuildRawMessage();
                messageSender.SendMessage(outgoing);

                context.entry.LogMessage("RawPositouchresponse", Ascii.FromBinary(outgoing.RawMessage, EncodeMode.Printable), false, true);
                context.Logger.EndMessage(context.entry);
            }
            catch (Exception ex)
            {
                context.entry.LogMessage(ex);
                try
                {
                    // Only if a request was built is a void attempted first. After that a declined
                    // reply carrying the exception message is always tried, and every failure in
                    // this block is logged, never rethrown.
                    if (request != null) VoidTransactionFromReplyAndRequest(context, response, request);
                      IMessage outgoing = new PCCCreditReply(new PCCCreditMessage(message))
                      {
                          Decision = PositouchDecision.Declined,
                          Message = ex.Message
                      }.BuildRawMessage();

                    messageSender.SendMessage(outgoing);
                    context.entry.LogMessage("RawPositouchresponse", Ascii.FromBinary(outgoing.RawMessage, EncodeMode.Printable), false, true);
                }
                catch (Exception ex2)
                {
                    context.entry.LogMessage(ex2);
                }
                finally
                {
                    context.Logger.EndMessage(context.entry);
                }
            }
        }
    }
}
