using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace RbaLib.Upp.Messages.MerchantWriteResponseCommands
{
	/// <summary>
	/// Response object for a merchant get list of aids command response.
	/// </summary>
	internal class GetListOfAidsCommandResponse : MerchantCommandResponse
	{
		/// <summary>
		/// Each AID takes 6 characters of the data string.
		/// </summary>
		private const int AidLength = 6;

		/// <summary>
		/// Gets the AID list.
		/// </summary>
		/// <value>
		/// The AID list.
		/// </value>
		public ReadOnlyCollection<string> AidList { get; }
		
		/// <summary>
		/// Initializes a new instance of the <see cref="GetListOfAidsCommandResponse"/> class.
		/// </summary>
		/// <param name="notificationsEnabled">if set to <c>true</c> [notifications enabled].</param>
		/// <param name="cardIndexNumber">The card index number.</param>
		/// <param name="commandId">The command identifier.</param>
		/// <param name="data">The data.</param>
		/// <exception cref="System.ArgumentOutOfRangeException">AID list length is not a multiple of {AidLength} (the AID length)</exception>
		/// <exception cref="System.FormatException">Invalid characters in AID list: [" + aidList + "]</exception>
		public GetListOfAidsCommandResponse(
			bool notificationsEnabled, 
			int cardIndexNumber, 
			string commandId,
			string data)
			: base(MerchantDataWriteResponse.CommandType.GetListOfAids, notificationsEnabled, cardIndexNumber, commandId)
		{
			if (string.IsNullOrEmpty(data))
				throw new ArgumentNullException("data");

			

			// The length must be a whole multiple of 6. For example, 18 characters hold 3 AIDs,
			// while 17 is rejected.
			if (data.Length % AidLength != 0)
				throw new ArgumentOutOfRangeException("data", $"AID list length is not a multiple of {AidLength} (the AID length)");
			var hexRegex = new Regex("^[a-fA-F0-9]+$");
			if (!hexRegex.IsMatch(data))
				throw new FormatException("Invalid characters in AID list: [" + data + "]");

			var aidList = new List<string>();
			// With 12 characters of data, this yields two entries: characters 0 to 5 and
			// characters 6 to 11.
			var aidCount = data.Length / AidLength;
			for (var i = 0; i < aidCount; i++)
				aidList.Add(data.Substring(i * AidLength, AidLength));

			// Exposed read-only, so callers cannot add or remove AIDs after parsing.
			AidList = aidList.AsReadOnly();
		}
	}
}
