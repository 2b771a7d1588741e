/*
 * Handles one name-value request per connection. CodexHelper receives it, Post produces the reply,
 * and the reply is sent typed as POS_RSP. Failures are logged, reported through OnWriteError, and
 * passed to a void attempt.
 */
using System;
using System.Net.Sockets;
using WelsaLor.Utilities;
using System.IO;

namespace OperaServiceLibrary
{
    class NvpTcpListener :  WelsaLor.Utilities.TcpListenerService
    {
      protected override void ProcessConnection(WelsaLor.Utilities.HttpRequestContext context)
      {
        DoNvPairs(context);
      }

      private void DoNvPairs(WelsaLor.Utilities.HttpRequestContext context)
      {
        CodexHelper codex = new CodexHelper(context.Stream, logger, null);
        object request = null;
        object reply = null;
        try
        {
          request = codex.Receive(true);
          // Returning here skips the Emit call at the end.
          if (request == null)
            return;  // Nothing to process
          reply = this.Post.Invoke(context, request);
          codex.Send(reply, "POS_RSP");
        }
        catch (Exception e)
        {
          context.entry.LogMessage(e);
          context.OnWriteError(request, reply);
          VoidTransactionFromReplyAndRequest(context, reply, request);
        }
        context.Emit(false);
      }
    }
}
