using System;
using System.Text;
using System.Text.RegularExpressions;

using MsrLib;
using MsrLib.Logging;

using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Returned as part of a health status request.  Contains various usage statistics for the unit.
	/// </summary>
	internal class HealthStatusBatteryResponse : UppMessage
	{
		/// <summary>
		/// The required serialized data length of a HEALTH_STATUS_BATTERY_RESPONSE message.
		/// </summary>
		const int RequiredSize = 107;
		/// <summary>
		/// The number of fields that a HEALTH_STATUS_BATTERY_RESPONSE must contain.
		/// </summary>
		const int RequiredFieldCount = 21;

		public static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("08.");
		/// <summary>
		/// Every field must be one or more digits, so an empty field fails, which also rules out
		/// adjacent separators.
		/// </summary>
		private static readonly Regex _dataRegex = new Regex(@"^\d+$");

		private readonly string _magstripeEnabledCount;
		private readonly string _contactlessTotalTimeEnabled;
		private readonly string _smartCardTotalTimeEnabled;
		private readonly string _barcodeScannerEnabledCount;
		private readonly string _bluetoothTotalSearchTime;
		private readonly string _bluetoothTotalConnectedTime;
		private readonly string _displayBacklightEnabledCount;

		public string MagstripeEnabledCount { get { return _magstripeEnabledCount; } }
		public string ContactlessTotalTimeEnabled { get { return _contactlessTotalTimeEnabled; } }
		public string SmartCardTotalTimeEnabled { get { return _smartCardTotalTimeEnabled; } }
		public string BarcodeScannerEnabledCount { get { return _barcodeScannerEnabledCount; } }
		public string BluetoothTotalSearchTime { get { return _bluetoothTotalSearchTime; } }
		public string BluetoothTotalConnectedTime { get { return _bluetoothTotalConnectedTime; } }
		public string DisplayBacklightEnabledCount { get { return _displayBacklightEnabledCount; } }

		public HealthStatusBatteryResponse(string magstripeEnabledCount, string contactlessTotalTimeEnabled,
			string smartCardTotalTimeEnabled, string barcodeScannerEnabledCount, string bluetoothTotalSearchTime,
			string bluetoothTotalConnectedTime, string displayBacklightEnabledCount)
			: base(UppMessageId.HealthStatus)
		{
			_magstripeEnabledCount = magstripeEnabledCount;
			_contactlessTotalTimeEnabled = contactlessTotalTimeEnabled;
			_smartCardTotalTimeEnabled = smartCardTotalTimeEnabled;
			_barcodeScannerEnabledCount = barcodeScannerEnabledCount;
			_bluetoothTotalSearchTime = bluetoothTotalSearchTime;
			_bluetoothTotalConnectedTime = bluetoothTotalConnectedTime;
			_displayBacklightEnabledCount = displayBacklightEnabledCount;
		}

		/// <summary>
		/// Determines whether the provided buffer should be passed to Parse(), or whether it should be
		/// ignored.  Indicates that all fields are present as expected.
		/// </summary>
		/// <param name="data">The byte array to check.</param>
		public static bool Filter(byte[] data)
		{
			// Filter works as a strict shape check: a reply with prefix "08." that is the wrong
			// length, or has a non-numeric field, is left for other handlers instead of failing in
			// Parse.
			if (!Filter(data, Prefix))
			{
				return false;
			}

			if (data.Length != RequiredSize)
			{
				return false;
			}

			// Check fields - after the "08." string, the following fields must exist
			string[] split = Utils.UppEncoding.GetString(data, 3, data.Length - 3).Split('\x1c');

			if (split.Length != RequiredFieldCount)
			{
				return false;
			}

			foreach (string field in split)
			{
				if (!_dataRegex.IsMatch(field))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Parses a Health Status Battery response from a buffer, and produces the
		/// structure necessary to appropriately use and process it.
		/// </summary>
		/// <param name="messageEncoding">The character encoding that should be used to create
		/// strings.  It is <b>highly</b> recommended to use
		/// <see cref="M:P:RbaLib.Upp.Utilities.Utils.UppEncoding" />.</param>
		/// <param name="data">The buffer to parse.</param>
		/// <param name="logger">The logger where warnings and errors should be displayed.</param>
		public static HealthStatusBatteryResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (data.Length != RequiredSize)
			{
				throw new ArgumentOutOfRangeException(string.Format(
					"Unit data response data must be {0} bytes: {1}",
					RequiredSize,
					data.Length));
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 08.");
			}

			// Parse repeats the length and count checks because it throws, whereas Filter only
			// returns false.
			string[] split = messageEncoding.GetString(data, 3, data.Length - 3).Split('\x1c');

			if (split.Length != RequiredFieldCount)
			{
				throw new ArgumentOutOfRangeException(string.Format(
					"Health Status data response does not contain {0} entries: {1}",
					RequiredFieldCount,
					split.Length));
			}

			// Only 7 of the 21 fields are kept; the rest are checked for count and digits but are
			// otherwise discarded.
			string magstripeEnabledCount = split[0];
			string contactlessTotalTimeEnabled = split[4];
			string smartCardTotalTimeEnabled = split[7];
			string barcodeScannerEnabledCount = split[9];
			string bluetoothTotalSearchTime = split[13];
			string bluetoothTotalConnectedTime = split[15];
			string displayBacklightEnabledCount = split[18];

			return new HealthStatusBatteryResponse(magstripeEnabledCount, contactlessTotalTimeEnabled,
				smartCardTotalTimeEnabled, barcodeScannerEnabledCount, bluetoothTotalSearchTime,
				bluetoothTotalConnectedTime, displayBacklightEnabledCount);
		}
	}
}
