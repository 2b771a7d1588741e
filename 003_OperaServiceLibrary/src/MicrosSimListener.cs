/*
 * Serves a connection as a loop of messages through SimphonyHelper. Each received request is
 * posted, the reply is sent back, and Emit(true) is called, until Receive returns null. If an
 * exception occurs once both request and reply exist, a void request is built from them and posted
 * before the error is logged.
 */
using System;
using System.Net.Sockets;
using WelsaLor.Utilities;
using System.IO;

namespace OperaServiceLibrary
{
    class MicrosSimListener :  WelsaLor.Utilities.TcpListenerService
    {
      protected override void ProcessConnection(WelsaLor.Utilities.HttpRequestContext context)
      {
        DoSimphony(context);
      }

      private void DoSimphony(WelsaLor.Utilities.HttpRequestContext context)
      {
        SimphonyHelper simphony = new SimphonyHelper(context.Stream.Stream, context.entry);
        object request = null;
        object reply = null;
        try
        {
          for (; ; )
          {
            // Cleared on every pass so that the catch block voids only the message in progress.
            request = null;
            reply = null;
            request = simphony.Receive();
            if (request == null) // EOW
              return;

            reply = (string)this.Post.Invoke(context, request);
            simphony.Send((string)reply);
            context.Emit(true);
          }
        }
        catch (Exception e)
        {
          if (reply != null && request != null)
          {
            var voidRequest = ConvertEx.ConvertMicrosMessageToVoid(reply, request);
            if (voidRequest != null)
              this.Post.Invoke(context, voidRequest);
          }
          context.entry.LogMessage(e);
          context.Emit(true);
        }
      }
    }
}
