/*
 * Provides an exception that carries a message-box icon with its message, plus helpers that show
 * any exception in a message box. The instance overloads show the exception's own message with its
 * stored icon. The static overloads fill in defaults and hand a MessageException to the instance
 * method, while any other exception is shown as a detailed report.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace	MiscUtils
{
	public class MessageException : ApplicationException
	{
		MessageBoxIcon _icon;
		public MessageBoxIcon Icon {
    			get { return this._icon; }
		}

		/// <summary>
		/// An instance built without an icon uses the error icon.
		/// </summary>
		public MessageException(string message) : this(message, MessageBoxIcon.Error, null) {
		}
		
		public MessageException(string message, MessageBoxIcon icon) : this(message, icon, null) {	
		}
		
		public MessageException(string message, Exception inner) : this(message, MessageBoxIcon.Error, inner) {
		}
		
		/// <summary>
		/// Every constructor chains here, so the icon is set in one place.
		/// </summary>
		public MessageException(string message, MessageBoxIcon icon, Exception inner) : base(message, inner) {
			this._icon = icon;    
		}
		
		public DialogResult DisplayMessageBox(IWin32Window owner, string caption) {
			// 0 means no MessageBoxOptions flags.
			return DisplayMessageBox(owner, caption, MessageBoxButtons.OK, MessageBoxDefaultButton.Button1, 0);
		}
		public DialogResult DisplayMessageBox(IWin32Window owner, string caption, MessageBoxButtons buttons) {
			return DisplayMessageBox(owner, caption, buttons, MessageBoxDefaultButton.Button1, 0);
		}
		public DialogResult DisplayMessageBox(IWin32Window owner, string caption, MessageBoxButtons buttons, MessageBoxDefaultButton defaultButton, MessageBoxOptions options) {
			return MessageBox.Show(owner, this.Message, caption, buttons, this.Icon, defaultButton, options);
		}

        public static DialogResult DisplayMessageBox(Exception ex, IWin32Window owner, string caption) {
			return DisplayMessageBox(ex, owner, caption, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, 0);
		}
		public static DialogResult DisplayMessageBox(Exception ex, IWin32Window owner, string caption, MessageBoxIcon icon) {
			return DisplayMessageBox(ex, owner, caption, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1, 0);
		}
		public static DialogResult DisplayMessageBox(Exception ex, IWin32Window owner, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
			return DisplayMessageBox(ex, owner, caption, buttons, icon, MessageBoxDefaultButton.Button1, 0);
		}
		public static DialogResult DisplayMessageBox(Exception ex, IWin32Window owner, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
			return DisplayMessageBox(ex, owner, caption, buttons, icon, defaultButton, 0);
		}
		/// <summary>
		/// For a MessageException, the icon argument is ignored and its own icon is used; buttons,
		/// default button and options are passed through.
		/// </summary>
		public static DialogResult DisplayMessageBox(Exception ex, IWin32Window owner, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, MessageBoxOptions options) {
		    MessageException me = ex as MessageException;
		    if (me != null) {
		        return me.DisplayMessageBox(owner, caption, buttons, defaultButton, options);
		    }
		    
		    // Unexpected exception
			StringBuilder sb = new StringBuilder();
			// Any other exception is shown with its HRESULT as eight hex digits, its type name and
			// its full ToString text with the stack trace. The caller's buttons and options are
			// replaced by OK and 0.
			sb.AppendFormat("Unhandled exception: 0x{0:x8}\r\n{1}: {2}",Marshal.GetHRForException(ex),ex.GetType().Name,ex);
			return MessageBox.Show(owner, sb.ToString(), caption, MessageBoxButtons.OK, icon, defaultButton, 0);
		}
	}
}
