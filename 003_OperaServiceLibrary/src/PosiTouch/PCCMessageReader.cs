using WelsaLor;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
namespace OperaServiceLibrary.PosiTouch
{
    /// <summary>
    /// This class provides all the base functionality required to read ops messages from a stream
    /// </summary>
    public class PCCMessageReader : IMessageReader
    {
        // Raised when we receive an (internal) event about the message we are parsing
        public event ISLMessageEventHandler EventReceived;

        public bool IsMidMessage
        {
            get { return this.state != PCCReadState.wait_a; }
        }

        private void RaiseEventType(ISLMessageEventType t)
        {
            this.OnEventReceived(this, new ISLMessageEventArgs(t));
        }

        private void RaiseNewMessage(IStreamMessage m)
        {
            this.OnEventReceived(this, new ISLMessageEventArgs(ISLMessageEventType.NewMessage, m));
        }

        private void OnEventReceived(object sender, ISLMessageEventArgs e)
        {
            if (EventReceived != null)
            {
                EventReceived(sender, e);
            }
        }
        public void PumpEndRead(IMessageStream ms, IAsyncResult iar, byte[] buffer, int offset)
        {
            int bytesRead = ms.Stream.EndRead(iar);
            this.PumpData(ms, buffer, offset, bytesRead);
        }

        // Enumeration of the read states
        public enum PCCReadState { wait_a = 0, wait_t, wait_cr, wait_cr_skip };

        /// <summary>
        /// A zero-length read means the peer closed the stream. Each byte is treated as one
        /// character, so input is expected to be single-byte.
        /// </summary>
        public void PumpData(IMessageStream ms, byte[] buffer, int offset, int length)
        {
            if (length == 0)
            {
                this.OnEventReceived(this, new ISLMessageEventArgs(ISLMessageEventType.StreamClosed));
                return;
            }
            int pos = offset;
            for (int n = length; n > 0; n--)
            {
                Pump((char)buffer[pos++]);
            }
        }

        public PCCReadState ReadState
        {
            get
            {
                return this.state;
            }
        }
        const char A = 'A', T = 'T', CR = '\r', LF = '\n', FIELDSEP = ' ';
        /// <summary>
        /// A message begins with "AT" and ends at CR. Other lines are skipped up to their CR, and a
        /// bare LF between messages is ignored.
        /// </summary>
        void Pump(char c)
        {
            switch (this.state)
            {
                case PCCReadState.wait_a:
                    if (c == A)
                        this.state = PCCReadState.wait_t;
                    else
                        if (c == LF)
                            break;
                        else
                            this.state = PCCReadState.wait_cr_skip;
                    break;
                case PCCReadState.wait_t:
                    if (c == T)
                    {
                        this.fields.Clear();
                        this.field.Length = 0;
                        this.state = PCCReadState.wait_cr;
                    }
                    else
                        this.state = PCCReadState.wait_cr_skip;
                    break;
                case PCCReadState.wait_cr_skip:
                    if (c == CR)
                        this.state = PCCReadState.wait_a;
                    else
                        break;
                    break;
                case PCCReadState.wait_cr:
                    // A lone "*" stands for an empty field. Empty tokens from repeated spaces are
                    // dropped, but the token closed by CR is always added, so a line ending in a
                    // space gets one empty last field.
                    if ((c == FIELDSEP) || (c == CR))
                    {
                        if (this.field.Length > 0)
                        {
                            if (this.field.Length == 1 && this.field[0] == '*')
                            {
                                this.field.Length = 0;
                            }
                            this.fields.Add(this.field.ToString());
                            this.field.Length = 0;
                        }

                        if (c == CR)
                        {
                            if (this.field.Length == 1 && this.field[0] == '*')
                            {
                                this.field.Length = 0;
                            }
                            this.fields.Add(this.field.ToString());
                            this.state = PCCReadState.wait_a;
                            PCCMessage m = new PCCMessage(this.fields.ToArray());
                            this.RaiseNewMessage(m);
                        }
                    }
                    else
                    {
                        // Underscore is the encoded space written by AdjustField.
                        if (c == '_')
                            c = FIELDSEP;
                        this.field.Append(c);
                    }
                    break;
                default:
                    break;
            }
        }
        
        PCCReadState state;
        List<string> fields = new List<string>();
        StringBuilder field = new StringBuilder();
    }
}
