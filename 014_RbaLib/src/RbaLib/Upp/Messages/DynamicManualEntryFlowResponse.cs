using System;
using System.Text;
using MsrLib;

// ReSharper disable InconsistentNaming
// ReSharper disable CheckNamespace
namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Message which contains the response to a Dynamic Manual Entry flow request. It will
	/// specify whether the customer's expiration date, CVV data, both, or neither are required,
	/// which will determine if the terminal will have to prompt the customer for that data.
	/// </summary>
	internal static class DynamicManualEntryFlowResponse
	{
		public enum ValidationMode
		{
			/// <summary>
			/// Validation mode is unknown.
			/// </summary>
			Unknown = 0,

			/// <summary>
			/// The expiration data and CVV are required.
			/// </summary>
			ExpirationDataAndCvvRequired = (int)'w',

			/// <summary>
			/// The expiration date is required, but the CVV is not.
			/// </summary>
			ExpirationDateRequired = (int)'x',

			/// <summary>
			/// The CVV data is required, but the expiration date is not.
			/// </summary>
			CvvRequired = (int)'y',

			/// <summary>
			/// Neither the expiration date nor the CVV are required.
			/// </summary>
			NoExpirationDataOrCvvRequired = (int)'z'
		};

		/// <summary>
		/// Serializes a dynamic manual entry flow response into wire-format.
		/// </summary>
		/// <param name="messageEncoding">Encoding used for the serialized message payload.</param>
		/// <param name="validationRequired">The expiration and CVV requirements.</param>
		/// <param name="counter">The counter value received in the request message. This
		/// serves as a way for the host to verify that the correct message is being responded to.</param>
		/// <param name="panLength">Indicates to the device the length of the PAN. This information is
		/// used to determine whether to show the keypad when asking for the expiration date or CVV,
		/// as the user should be able to complete the PAN fields with the keypad entry.</param>
		/// <param name="panLeadingDigits">The leading digits of the PAN provided in the request.</param>
		/// <param name="panTrailingDigits">The trailing digits of the PAN provided in the request.</param>
		/// <returns>A wire-format version of the response message, ready to be sent to the UPP device.</returns>
		public static byte[] Serialize( Encoding messageEncoding, ValidationMode validationRequired, int counter, int panLength, string panLeadingDigits, string panTrailingDigits )
		{
			// The counter is written as exactly four digits, so it must fit 0 to 9999 or the field
			// would widen and shift everything after it.
			if ( counter < 0 || counter > 9999 )
			{
				throw new ArgumentOutOfRangeException( string.Format( "Counter must be in the range of 0 to 9999: {0}", counter ) );
			}
			// A zero or negative length is rejected. The length is appended unpadded, so its width
			// varies with its value.
			if ( panLength <= 0 )
			{
				throw new ArgumentOutOfRangeException( string.Format( "PAN length must be greater than 0: {0}", panLength ) );
			}
			// Empty digit strings pass these checks and simply leave their field blank between the
			// separators.
			if ( panLeadingDigits == null )
			{
				throw new ArgumentNullException( nameof( panLeadingDigits ) );
			}
			if ( panTrailingDigits == null )
			{
				throw new ArgumentNullException( nameof( panTrailingDigits ) );
			}

			// Convert to wire-formatted message state
			ByteArrayBuilder builder = new ByteArrayBuilder( messageEncoding );
			// Wire layout is "19." then the mode letter, the four-digit counter, the PAN length
			// with no padding, then the two digit groups each after an FS (0x1C). For example mode
			// 'x', counter 7, length 16, "4111" and "1111" give "19.x000716", FS, "4111", FS,
			// "1111".
			builder.Append( "19." )
				   .Append( ( char )validationRequired )
				   .Append( counter.ToString( "D4" ) )
				   .Append( panLength.ToString() )
				   .Append( '\u001C' )
				   .Append( panLeadingDigits )
				   .Append( '\u001C' )
				   .Append( panTrailingDigits )
				;

			return builder.ToByteArray();
		}

		/// <summary>
		/// Serializes a dynamic manual entry flow response into wire-format. This version
		/// pulls the details about the request from the request message.
		/// </summary>
		/// <param name="messageEncoding">Encoding used for the serialized message payload.</param>
		/// <param name="validationRequired">The expiration and CVV requirements.</param>
		/// <param name="request">The request message that this is a response to. The counter value
		/// and PAN details will all come from this request.</param>
		public static byte[] Serialize( Encoding messageEncoding, ValidationMode validationRequired, DynamicManualEntryFlowRequest request )
		{
			// Echoes the request's counter and PAN details so the device can match this response
			// to its request. The request is read without a null check.
			return Serialize( messageEncoding, validationRequired, request.Counter, request.PanLength, request.PanLeadingDigits, request.PanTrailingDigits );
		}
	}
}
