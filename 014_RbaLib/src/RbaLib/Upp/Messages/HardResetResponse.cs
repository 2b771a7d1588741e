using System;
using System.Text;

using MsrLib.Logging;

using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Describes the UPP device's response to a hard reset request.
	/// </summary>
	internal class HardResetResponse : UppMessage
	{
		/// <summary>
		/// Describes the destination of the UPP device after a hard reset operation.
		/// </summary>
		public enum Destination
		{
			/// <summary>
			/// UPP returned no or an unknown reset destination code.
			/// </summary>
			Unknown = 0,
			/// <summary>
			/// Cancel transaction.
			/// </summary>
			CancelTransaction = 48,
			/// <summary>
			/// Decline the total.
			/// </summary>
			DeclineTotal = 49
		}

		private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("10.");

		private readonly Destination _resetDestination;

		public Destination ResetDestination { get { return _resetDestination; } }

		public HardResetResponse(Destination resetDestination)
			: base(UppMessageId.HardReset)
		{
			_resetDestination = resetDestination;
		}

		public static bool Filter(byte[] data)
		{
			return Filter(data, Prefix);
		}

		public static HardResetResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 10.");
			}

			// If there is payload with the destination included
			Destination destination;
			// A bare "10." reply is accepted and reported as Unknown rather than rejected.
			if (data.Length > 3)
			{
				// Unmatched destination bytes map to Unknown and are logged.
				destination = Utils.GetEnumValue((Destination) data[3]);

				if (destination == Destination.Unknown)
				{
					logger.LogMessage(MsrLogLevel.Warning, "Unknown hard reset destination value: {0}", (char) data[3]);
				}
			}
			else
			{
				destination = Destination.Unknown;
			}

			return new HardResetResponse(destination);
		}
	}
}
