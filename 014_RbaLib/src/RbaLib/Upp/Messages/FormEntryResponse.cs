using System;
using System.Collections.Generic;
using System.Text;

using MsrLib.Logging;

using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Holds the result of a form entry session: the exit status, the key that ended it, and the
	/// button id and state pairs.
	/// </summary>
	internal class FormEntryResponse : UppMessage
	{
		/// <summary>
		/// Stores a single button's data.
		/// </summary>
		public class ButtonData
		{
			private readonly char _buttonId;
			private readonly char _buttonState;

			public char ButtonId { get { return _buttonId; } }
			public char ButtonState { get { return _buttonState; } }

			public ButtonData(char buttonId, char buttonState)
			{
				_buttonId = buttonId;
				_buttonState = buttonState;
			}
		}

		/// <summary>
		/// Identifies the exit status of the current form entry session.
		/// </summary>
		/// <summary>Key ids of the function keys the driver reacts to.</summary>
		public enum FunctionKeyPress
		{
			/// <summary>The cancel key, function key 27 (ESC).</summary>
			Cancel27 = 27
		}

		public enum ExitType
		{
			Unknown = 0,
			/// <summary>
			/// Form entry completed successfully.
			/// </summary>
			Success = 48,
			/// <summary>
			/// The form is invalid.
			/// </summary>
			InvalidForm = 49,
			/// <summary>
			/// The prompt is invalid.
			/// </summary>
			InvalidPrompt = 54,
			/// <summary>
			/// Form entry timed out during the Form Entry command.
			/// </summary>
			TimeoutOccurred = 56,
			/// <summary>
			/// Form entry was declined during the Form Entry command.
			/// </summary>
			Declined = 57,
			/// <summary>
			/// Video playback completed.
			/// </summary>
			VideoPlaybackComplete = 86
		}

		const int MinimumSize = 4;

		public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("24.");

		private readonly ExitType _status;
		private readonly char _keyId;
		private readonly ICollection<ButtonData> _buttonStates;

		public ExitType Status { get { return _status; } }
		public char KeyId { get { return _keyId; } }
		public ICollection<ButtonData> ButtonStates { get { return _buttonStates; } }

		public FormEntryResponse(ExitType exitStatus, char keyId, ICollection<ButtonData> buttonStates)
			: base(UppMessageId.FormEntryRequest)
		{
			_status = exitStatus;
			_keyId = keyId;
			_buttonStates = buttonStates;
		}

		public static bool Filter(byte[] data)
		{
			return Filter(data, Prefix);
		}

		public static FormEntryResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (data.Length < MinimumSize)
			{
				throw new ArgumentOutOfRangeException(string.Format("Form entry response must be at least {0} bytes", MinimumSize));
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 24.");
			}

			// An unmatched exit byte becomes Unknown; it is logged but still returned.
			ExitType status = Utils.GetEnumValue((ExitType) data[3]);

			if (status == ExitType.Unknown)
			{
				logger.LogMessage(MsrLogLevel.Warning, "Unknown exit status: {0}", (char) data[3]);
			}

			// If the form entry was not successful, keyId is a null character.
			char keyId;
			List<ButtonData> buttonStates = new List<ButtonData>();

			// The key and the button data are read only on success; in every other case the key is
			// '\0' and the button list is empty.
			if (status == ExitType.Success && data.Length > MinimumSize)
			{
				keyId = (char) data[4];

				// If complete button id/state pairs follow keyId
				if (data.Length > 5 && (data.Length - 5) % 2 == 0)
				{
					for (int i = 5; i < data.Length; i += 2)
					{
						buttonStates.Add(new ButtonData((char) data[i], (char) data[i + 1]));
					}
				}
			}
			else
			{
				keyId = '\0';
			}

			return new FormEntryResponse(status, keyId, buttonStates);
		}
	}
}
