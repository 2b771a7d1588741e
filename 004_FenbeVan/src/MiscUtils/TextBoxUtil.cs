using System.Drawing;
using System.Windows.Forms;

namespace	MiscUtils
{
	public static class TextBoxUtil
	{
    		/// <summary>
    		/// Registers a handler for <see cref="Control.KeyDown"/>
    		/// such that pressing 'control+a' will select all text in
    		/// the text box.
    		/// </summary>
    		/// <param name="tbb">The TextBox to register the handeler on</param>
    		public static void RegisterSelectAllHandler(TextBoxBase tbb) {
    			// Each call adds another handler, so registering the same box twice runs it twice;
    			// the Handled check keeps the effect single.
    			tbb.KeyDown += new KeyEventHandler(CtrlAKeySelectsAllEventHandler);
    		}
    		
    		/// <summary>
    		/// Converts the given font to a monospace font.
    		/// </summary>
    		public static Font MakeMonospace(Font f) {
    			// Keeps the original size and unit so layout does not shift.
    			return new Font(FontFamily.GenericMonospace, f.Size, f.Unit);
    		}

		/// <summary>
		/// Registers a handler for all of <paramref name="tbbs"/>
		/// using <see cref="RegisterSelectAllHandler(TextBoxBase)"/>.
		/// </summary>
		public static void RegisterSelectAllHandler(params TextBoxBase[] tbbs) {
			foreach(TextBoxBase tbb in tbbs) RegisterSelectAllHandler(tbb);
		}

		/// <summary>
		/// This method implements the KeyDown event for TextBoxes, causing them
		/// to respond to CTRL+A like the rest of Windows.
		/// </summary>
		public static void CtrlAKeySelectsAllEventHandler(object sender, KeyEventArgs e) {
			// KeyData must equal Control+A exactly, so Ctrl+Shift+A is not caught.
			if(!e.Handled && e.KeyData == (Keys.Control | Keys.A)) {
				((TextBoxBase)sender).SelectAll();
				e.Handled = true;
			}
		}
	}
}
