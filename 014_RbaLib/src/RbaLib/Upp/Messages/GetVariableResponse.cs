using System;
using System.Text;

using MsrLib.Logging;

using RbaLib.Upp.Enums;
using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	internal class GetVariableResponse : UppMessage
	{
		/// <summary>
		/// The smallest valid GetVariableResponse array that can be parsed.
		/// </summary>
		const int MinimumSize = 11;

		public enum ResponseStatus
		{
			/// <summary>
			/// 50 - Variable retrieval was successful.
			/// </summary>
			Success = 50,
			/// <summary>
			/// 51 - Variable retrieval failed.
			/// </summary>
			Error = 51,
			/// <summary>
			/// 52 - There was not enough memory.
			/// </summary>
			InsufficientMemory = 52,
			/// <summary>
			/// 53 - The variable ID was invalid.
			/// </summary>
			InvalidId = 53,
			/// <summary>
			/// 54 - The variable has no data.
			/// </summary>
			NoData = 54
		}

		private static readonly byte[] Prefix = Utils.UppEncoding.GetBytes("29.");

		// Data structure
		private readonly UppVariableId _variableId;
		private readonly ResponseStatus _status;
		private readonly string _value;

		public UppVariableId VariableId { get { return _variableId; } }
		public ResponseStatus Status { get { return _status; } }
		public string Value { get { return _value; } }

		public GetVariableResponse(UppVariableId id, ResponseStatus status, string value)
			: base(UppMessageId.GetVariableRequest)
		{
			_variableId = id;
			_status = status;
			_value = value;
		}

		/// <summary>
		/// Determines whether a GetVariableResponse should be passed to its
		/// Parse() method.
		/// </summary>
		/// <param name="data">The buffer of bytes to be checked.</param>
		/// <returns>Returns true if the response should be passed to Parse(), or false
		/// if the method should not be parsed.</returns>
		public static bool Filter(byte[] data)
		{
			return Filter(data, Prefix);
		}

		public static GetVariableResponse Parse(Encoding messageEncoding, byte[] data, IMsrLogger logger)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}

			if (data.Length < MinimumSize)
			{
				throw new ArgumentOutOfRangeException(string.Format("Get variable response must be at least {0} bytes", MinimumSize));
			}

			if (!data.StartsWith(Prefix))
			{
				throw new ArgumentException("Message header is incorrect - require 29.");
			}

			// The status is cast directly without being checked, so undefined bytes pass through
			// as unnamed enum values.
			ResponseStatus status = (ResponseStatus) data[3];

			// Convert the Variable ID to an integer
			int intId;

			// Bytes 5 to 10 hold the six-digit variable id; byte 4 is skipped, mirroring the
			// reserved "00" of the request, so MinimumSize is 3 + 2 + 6 = 11.
			if (!int.TryParse(messageEncoding.GetString(data, 5, 6), out intId))
			{
				throw new ArgumentException("Variable ID is not an integer value");
			}

			int id = intId;

			string value;

			// The variable value follows the variable id.
			if (data.Length > MinimumSize)
			{
				// Everything after the id is the value, taken as raw text with no trimming or
				// separator handling.
				value = messageEncoding.GetString(data, MinimumSize, data.Length - MinimumSize);
			}
			else
			{
				value = string.Empty;
			}

			// Any parsed integer is cast to UppVariableId, including ids with no named member.
			return new GetVariableResponse((UppVariableId) id, status, value);
		}
	}
}
