/*
 * Adds a drop notification to ClientConnection. When the base class reports a dropped connection,
 * its own handling runs first. A reconnect notice is then logged only if a handler is attached,
 * and OnDropEvent is raised with the fixed text Connection Dropped carried in DropEventArgs.
 */
using WelsaLor.Logging;
using WelsaLor.Util;
using System.IO;
using MsrLib.Logging;
using System;

namespace WelsaLor
{
    public delegate void DropEventHandler(object sender, DropEventArgs e);

    public class DropEventArgs : EventArgs
    {
        public readonly string whatHappened;
        public DropEventArgs(string args)
        {
            whatHappened = args;
        }
    }

    //This class is an implementation of ClientConnection for susanna clients
    internal class SusannaClientConnection : ClientConnection
    {
        private WelsaLorLogger _logger;

        public event DropEventHandler OnDropEvent;

        public SusannaClientConnection(Stream client, string clientAddress, WelsaLorLogger logger, IRequestDispatcher dispatcher, ConfigHelper cfg,
            string loggingName) :
            base(client, clientAddress, logger, dispatcher, loggingName)
        {
            _logger = logger;
        }

        protected override void OnDrop()
        {
            base.OnDrop();
            if (this.OnDropEvent != null)
            {
                _logger.LogMessage(MsrLogLevel.Info, _logPrefix + "Will attempt to reconnect to {0}", _clientAddress);
            }
            // The null-conditional call reads the event once, so a handler removed after the check
            // above cannot cause a null invocation.
            OnDropEvent?.Invoke(this, new DropEventArgs("Connection Dropped"));
        }



    }
}
