/*
 * Lets subclasses hand receipt text to subscribers of PrinterEvent. Each character above 127 is
 * first escaped as a numeric character reference. Any failure while encoding or in a handler is
 * rethrown as PTxEException, prefixed with the receipt delegate error text.
 */
using System;
using System.Text;

namespace ZalroNo
{
	internal class PrinterEventArgs : EventArgs
	{
		public string Text;         // the text to print

		public PrinterEventArgs(string text)
		{
			this.Text = text;
		}
	}

	internal class PrinterBase
	{
		public event PrinterEventHandler PrinterEvent;

		public PrinterBase()
		{
		}

		protected void PrintText(string text)
		{
			try
			{
				// With no subscriber, the text is dropped without error.
				if (PrinterEvent != null)
					PrinterEvent(this, new PrinterEventArgs(EncodeText(text)));
			}
			catch (Exception ex)
			{
				// This also wraps a NullReferenceException thrown by EncodeText when text is null.
				throw new PTxEException(Message.GetOperatorText(Message.OperatorMessageID.RECEIPT_DELEGATE_ERROR) + ": " + ex.Message, ex.GetType().Name);
			}
		}

		private string EncodeText(string text)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in text)
			{
				if (c > 127)  // non-ASCII character
				{
					// Works per UTF-16 code unit; for example, 'é' (233) becomes "&#233;".
					sb.Append(String.Format("&#{0};", (int) c));
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}
}
