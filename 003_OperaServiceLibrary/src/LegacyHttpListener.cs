/*
 * Handles one HTTP request per connection. The header and body are read from the connection
 * stream, optional authentication is checked, the body is passed to Post, and the reply is written
 * back behind a status line and headers built from headerFields. If anything throws, the error is
 * logged, reported through OnWriteError, and a void request built from the reply and request is
 * posted. headerFields must be assigned before the first reply is built, because MakePostHeader
 * iterates it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Web;

using System.Collections.Generic;
using System.Collections.Specialized;
using OperaServiceLibrary.Http;

namespace OperaServiceLibrary
{
  class LegacyHttpListener : WelsaLor.Utilities.TcpListenerService
  {
    protected override void ProcessConnection(WelsaLor.Utilities.HttpRequestContext context)
    {
      DoHttp(context);
    }

    /// <summary>
    /// When the conversion yields null, nothing is posted. The void reply is used only to report
    /// through OnWriteError.
    /// </summary>
    private  void VoidTransactionFromHttpReplyAndRequest(WelsaLor.Utilities.HttpRequestContext context, object reply, object request)
    {
      // void the transaction.
      object voidRequest = WelsaLor.Utilities.ConvertEx.ConvertHttpPosResponceToVoidPostRequest(reply, request);
      object voidReply = null;
      if (voidRequest != null)
      {
        // Just need to fire and forget. This is how we void the burnt transaction.
        voidReply = this.Post(context, voidRequest);
        context.OnWriteError(voidRequest, voidReply);
      }
    }

    /// <summary>
    /// Returns the decoded body and fills headerDict. It returns null when the stream yields null,
    /// or when content-length is negative or above MaxMessageSize.
    /// </summary>
    private string ReadMessage(WelsaLor.Utilities.HttpRequestContext context, out System.Collections.Specialized.NameValueCollection headerDict)
    {
      //Find the header seperator and determine the header size.
      //Copy leftover Http data into the message buffer
      //Read rest of the message from the network 
      //make sure it is not too big
      //decode and to json
      bool headerComplete = false;
      bool messageComplete = false;
      int contentLength = 0;
      headerDict = new System.Collections.Specialized.NameValueCollection();
      int bytes_read = 0;
      int totalBytesRead = 0;

      string headerBuffer = "";
      // This one-byte buffer is replaced only when content-length is positive.
      byte[] messageBuffer = new byte[1];
      System.Text.Encoding stringEncoding = System.Text.Encoding.UTF8;

      //Read Header
      while (!headerComplete)
      {
        byte[] buffer = context.Stream.bytes_Read(out bytes_read);
        if (buffer == null)
          return null;

        // The header is decoded as ASCII and accumulated across reads until the blank line that
        // ends it appears.
        string tempHeaderBuffer = Encoding.ASCII.GetString(buffer, 0, bytes_read);
        headerBuffer += tempHeaderBuffer;

        //serperate header from body
        int headerTerminatorPosition = headerBuffer.IndexOf("\r\n\r\n");
        if (headerTerminatorPosition >= 0)
        {
          String headerData = headerBuffer.Substring(0, headerTerminatorPosition);
          // Index 0 is the request line and is skipped. A repeated header keeps its last value.
          // NameValueCollection compares keys case-insensitively by default, so "Content-Length"
          // is found by the lower-case lookup below.
          string[] headerList = WelsaLor.Utilities.StringEx.Split(headerData, "\r\n", int.MaxValue);
          //put header data into a collection that we can search.
          for (int i = 1; i < headerList.Length; i++)
          {
            string[] pair = WelsaLor.Utilities.StringEx.Split(headerList[i], ":", 1);
            string key = pair[0];
            string value = pair[1];
            headerDict[key] = value.Trim();
          }

          //determine how big the content is supposed to be
          contentLength = Convert.ToInt32(headerDict["content-length"]);
          if (contentLength < 0)
          {
            context.entry.LogMessage(String.Format("Invalid content-length: {0}", contentLength));
            return null;
          }

          // Check Max before allocating.  That way we catch all cases and return nothing.
          if (contentLength > WelsaLor.Utilities.HttpRequestContext.MaxMessageSize)
          {
            context.entry.LogMessage(String.Format("Max Message Size reached: {0}", WelsaLor.Utilities.HttpRequestContext.MaxMessageSize));
            return null;
          }

          if (contentLength > 0)
          {
            messageBuffer = new byte[contentLength];
          }

          //look for encoding
          System.Collections.Specialized.NameValueCollection values = System.Web.HttpUtility.ParseQueryString((headerDict["content-type"] ?? "").Replace(" ", "").Replace(";", "&").Replace("'", ""));
          stringEncoding = System.Text.Encoding.GetEncoding((values["encoding"] != null) ? values["encoding"] : "utf-8");

          int offset = 0;
          // Finds where the body starts inside the last buffer. For a single 100-byte read with
          // the terminator at 60, the offset is 60 % 100 + 4 = 64, leaving 36 body bytes. The else
          // branch covers a terminator that began in the previous read.
          if (headerBuffer.Length - headerTerminatorPosition <= bytes_read)
          {
            offset = headerTerminatorPosition % bytes_read + 4;
          }
          else
          {
            offset = 4 - (bytes_read - (headerTerminatorPosition % bytes_read));
          }
          Buffer.BlockCopy(buffer, offset, messageBuffer, 0, bytes_read - offset);
          totalBytesRead = bytes_read - offset;
          // A body that arrived entirely with the header skips the second loop.
          if (totalBytesRead >= contentLength)
          {
            messageComplete = true;
          }
          headerComplete = true;
        } // if
      } // while


      //Read Message
      while (!messageComplete)
      {
        byte[] buffer = context.Stream.bytes_Read(out bytes_read);
        if (buffer == null)
          return null;
        int bytesToWrite = bytes_read;

        // if the content length received, exceeds the claimed content length, truncate and error.
        if (totalBytesRead + bytes_read > contentLength)
        {
          bytesToWrite = contentLength - totalBytesRead;
          context.entry.LogMessage(String.Format("Payload size recieved exceeds content-length size, truncating recieved message.  [content-length: {0}; received: {1}]", contentLength, (totalBytesRead + bytes_read)));
        }

        Buffer.BlockCopy(buffer, 0, messageBuffer, totalBytesRead, bytesToWrite);
        totalBytesRead += bytesToWrite;
        if (totalBytesRead >= contentLength)
        {
          messageComplete = true;
        }
      }

      // Decodes the whole buffer using the charset found in content-type.
      return stringEncoding.GetString(messageBuffer, 0, messageBuffer.Length);

    }

    /// <summary>
    /// Logs the request with card numbers masked, then returns a header carrying the given status
    /// and an empty body.
    /// </summary>
    private string MakeErrorHeader(string request, string error)
    {
      this.logger.LogMessage(null, "Error", "Unable to parse request:'" + WelsaLor.Utilities.StringEx.MaskCardNumbers(request) + "'");
      return MakePostHeader(error, "");
    }

    private string MakePostHeader(string message) {
      return MakePostHeader("200 OK", message);
    }

    /// <summary>
    /// Writes one line per headerFields entry, in the dictionary's order. Content-Length is
    /// measured on the message, Date is the current UTC time, and Host is the cached address. Any
    /// key outside these six throws.
    /// </summary>
    private string MakePostHeader(string responseCode, string message)
    {
      var header = "HTTP/1.1 " + responseCode + "\r\n";
      foreach (KeyValuePair<string,string> value in headerFields) 
      {
        header += value.Key + ": ";
        switch (value.Key)
        {
          case "Connection":
          case "Server":
          case "Content-Type":
            header += value.Value + "\r\n";
            break;
          case "Content-Length":
            header += WelsaLor.Utilities.StringEx.GetBytes(message).Length.ToString() + "\r\n";
            break;
          case "Date":
            header += DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss") + " GMT" + "\r\n";
            break;
          case "Host":
            header += hostIpAddress + "\r\n";
            break;
          default:
            throw new Exception("unknown key type " + value.Key + " supplied to HttpService");
        } // switch
      } // foreach
      header += "\r\n";

      return header;
    } //MakePostHeader

    /// <summary>
    /// If ReadMessage returns null, no reply is written and only Emit(false) follows.
    /// </summary>
    private void DoHttp(WelsaLor.Utilities.HttpRequestContext context)
    {
      NameValueCollection headerDict;
      object request = null;
      object reply = null;
      try
      {
        request = ReadMessage(context, out headerDict);
        if (request == null)
        {
          context.Emit(false);
          return;
        }
        // Authentication is checked only when an authenticator is configured. A failure answers
        // 403 without calling Post.
        if (HttpAuthentication != null && !HttpAuthentication.IsAuthenticated(headerDict))
           reply = MakeErrorHeader((string)request, "403 Forbidden");
        else
        {
          // A non-empty reply goes out behind a 200 OK header, and an empty string becomes 400 Bad
          // Request.
          reply = (string)this.Post(context, request);
          string responseString = (string)reply;
          if (responseString != "")
            reply = MakePostHeader(responseString) + ((reply != null) ? reply.ToString() : null);
          else
            reply = MakeErrorHeader((string)request, "400 Bad Request");
        }
        context.Stream.Write((string)reply);
      }
      catch (Exception e)
      {
        // An exception thrown while reading leaves request null, so the void attempt receives
        // nulls.
        context.entry.LogMessage(e);
        context.OnWriteError(request, reply);
        this.VoidTransactionFromHttpReplyAndRequest(context, reply, request);
      }
      // Reached after both success and a handled exception.
      context.Emit(false);
    }

    /// <summary>
    /// Resolved once, when the listener instance is created.
    /// </summary>
    string hostIpAddress = WelsaLor.Utilities.UtilityFuncs.GetHostIpAddress(); 

    public Dictionary<string, string> headerFields { get; set; }
    public IHttpAuthentication HttpAuthentication { get; set; }
  }  
}
