using System.Text;

namespace RbaLib.Ram.Encoding
{
	/// <summary>
	/// Text encoding for the terminal's display and menu lines: the EMV Latin-1 character set
	/// (ISO 8859-1), one byte a character; a character outside it is sent as '?'.
	/// </summary>
	internal static class Emvl1Fallback
	{
		private static System.Text.Encoding _emvl1Encoder;

		public static System.Text.Encoding Emvl1Encoder
		{
			get
			{
				if (_emvl1Encoder == null)
				{
					_emvl1Encoder = System.Text.Encoding.GetEncoding(28591,
						new EncoderReplacementFallback("?"),
						new DecoderReplacementFallback("?"));
				}
				return _emvl1Encoder;
			}
		}
	}
}
