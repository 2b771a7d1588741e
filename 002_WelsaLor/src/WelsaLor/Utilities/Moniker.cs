using System;

using MsrLib;

using WelsaLor.Util;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Provides support for operations with moniker values.
    /// </summary>
    internal class Moniker
    {
        /// <summary>
        /// Name of the configuration key that is used for value of the moniker prefix.
        /// </summary>
        private const string CONFIGKEY_MONIKERPREFIX = "monikerPrefix";

        /// <summary>
        /// Name of the configuration key that is used for value of the moniker length.
        /// </summary>
        private const string CONFIGKEY_MONIKERLENGTH = "monikerLength";

        /// <summary>
        /// Contains prefix that is added to moniker.
        /// </summary>
        public static readonly string MonikerPrefix = ConfigurationManagerEx.GetStringSetting(CONFIGKEY_MONIKERPREFIX, DEFAULT_MONIKERPREFIX);

        /// <summary>
        /// Contains a value determining whether the use of moniker is enabled or not.
        /// </summary>
        public static readonly bool MonikerEnabled = !string.IsNullOrEmpty(MonikerPrefix);

        /// <summary>
        /// Contains number of characters that is a fixed value with leading zeros added to the moniker.
        /// </summary>
        public static readonly int MonikerLength = ConfigurationManagerEx.GetIntSetting(CONFIGKEY_MONIKERLENGTH, DEFAULT_MONIKERLENGTH);

        /// <summary>
        /// Default value for the moniker prefix.
        /// </summary>
        private const string DEFAULT_MONIKERPREFIX = "";

        /// <summary>
        /// Default value for the moniker length.
        /// </summary>
        private const int DEFAULT_MONIKERLENGTH = 20;

        /// <summary>
        /// Prefix, length and enabled flag are read once, when the type is first used. With the
        /// empty default prefix, monikers stay disabled.
        /// </summary>
        private const int MAX_NORMAL_DEVICE_MONIKER_LENGTH = 11;		
        private const int MAX_SIMPLE_DEVICE_MONIKER_LENGTH = 16;

        #region Public methods
        /// <summary>
        /// Determines whether the specified PAN is a moniker that matches the properties of the specified device.
        /// </summary>
        /// <returns>Boolean value indicating whether the specified PAN is a moniker that fits the device beings used.</returns>
        public static bool IsMoniker(string pan, IMsrDeviceInstance device)
        {
            // The rules differ by driver. "simple" needs "00", at most 16 characters and at most
            // MonikerLength, with the prefix not counted. Other drivers need "0", at most 10
            // characters, and pan plus prefix within MonikerLength. A null device uses the second
            // rule; a null pan throws.
            if ((device != null ? device.Properties?.Driver : null) == "simple")
                return
                    MonikerEnabled &&
                    pan.StartsWith("00") &&
                    pan.Length <= MAX_SIMPLE_DEVICE_MONIKER_LENGTH &&
                    pan.Length <= MonikerLength;
            else
                return
                    MonikerEnabled &&
                    pan.StartsWith("0") && // soft monikers must have leading 0s.
                    pan.Length < MAX_NORMAL_DEVICE_MONIKER_LENGTH && // moniker cannot be as long as a real PAN, as the hardware won't scan them.
                    pan.Length + MonikerPrefix.Length <= MonikerLength; // for hardware moniker scanning: prefix will not fit.
        }

        /// <summary>
        /// Left-pads with zeros to fill MonikerLength after the prefix. A 4-character prefix,
        /// length 20 and pan "123" give the prefix, 13 zeros, then "123". Longer pans are not
        /// truncated, and a prefix longer than MonikerLength makes PadLeft throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string CreateMoniker(string pan)
        {
            return MonikerPrefix + pan.PadLeft(MonikerLength - MonikerPrefix.Length, '0');
        }

        /// <summary>
        /// Verifies that the specified <paramref name="cardStorRequest" /> is also a moniker. If so, turns the request into a
        /// moniker one.
        /// </summary>
        /// <param name="cardStorRequest">Card request.</param>
        /// <param name="maskedPAN">MaskedPAN.</param>
        /// <param name="device">Device.</param>
        /// <remarks>
        /// This method does nothing, if the specified <paramref name="maskedPAN" /> is not a moniker.
        /// </remarks>
        public static CardStorRequest VerifyMoniker(
            CardStorRequest cardStorRequest, 
            string maskedPAN, 
            IMsrDeviceInstance device)
        {
            // maskedPAN must not be null here, because IsMoniker throws on null.
            if (IsMoniker(maskedPAN, device)) // starts with 0
            {
                // The simple driver only marks the card type; the account number is left as sent.
                if ((device != null ? device.Properties?.Driver : null) == "simple")
                {
                    cardStorRequest.card.cardType = "moniker";
                }
                else
                {
                    // An absent track gives a one-element array holding null, so the check below
                    // fails and the request is left unchanged.
                    string[] track1 = 
                        !string.IsNullOrEmpty(cardStorRequest?.pos?.track1)
                        ? cardStorRequest.pos.track1?.Split('^')
                        : new string[1];
                    string[] track2 =
                        !string.IsNullOrEmpty(cardStorRequest?.pos?.track2)
                        ? cardStorRequest.pos.track2?.Split('=')
                        : new string[1];

                    // Track 1 only gates the rewrite; the moniker is built from the track 2 text
                    // before '='.
                    if (!string.IsNullOrEmpty(track1[0]) && !string.IsNullOrEmpty(track2[0]))
                    {
                        string pan = CreateMoniker(track2[0]);
                        // The padded value, prefix included, must pass the Luhn check; otherwise
                        // the request is returned untouched.
                        if (new StringEx(pan).LuhnCheck())
                        {
                            cardStorRequest.card.cardType = "moniker";
                            cardStorRequest.card.accountNumber = pan;
                        }
                    }
                }
            }

            // Returns the same instance it was given, changed in place.
            return cardStorRequest;
        }

        /// <summary>
        /// Verifies that the specified <paramref name="transactionRequest" /> is also a moniker. If so, turns the request into a
        /// moniker one.
        /// </summary>
        /// <param name="transactionRequest">Transaction request.</param>
        /// <param name="maskedPan">MaskedPAN.</param>
        /// <param name="device">Device.</param>
        /// <param name="eventArgs">Event arguments.</param>
        /// <remarks>
        /// This method does nothing, if the specified <paramref name="maskedPan" /> is not a moniker.
        /// </remarks>
        public static TransactionRequest VerifyMoniker(
            TransactionRequest transactionRequest, 
            string maskedPan, 
            IMsrDeviceInstance device,
            MsrOperationEventArgs eventArgs)
        {
            // starts with 0
            if (maskedPan != null && IsMoniker(maskedPan, device))
            {
                if ((device != null ? device.Properties?.Driver : null) == "simple")
                {
                    transactionRequest.CardType = "moniker";
                }
                else
                {
                    // eventArgs must be an MsrEventArgs here or the cast throws
                    // InvalidCastException; the simple branch never casts.
                    string track2 = ((MsrEventArgs)eventArgs).GetTrack2String();
                    string[] track2Fields =
                        !string.IsNullOrEmpty(track2)
                        ? track2.Split('=')
                        : new string[1];

                    // Unlike the card-storage overload, only track 2 is required.
                    if (!string.IsNullOrEmpty(track2Fields[0]))
                    {
                        string pan = CreateMoniker(track2Fields[0]);
                        if (new StringEx(pan).LuhnCheck())
                        {
                            transactionRequest.CardType = "moniker";
                            transactionRequest.CardNumber = pan;
                            // On rewrite, the expiry comes from the swipe event and replaces any
                            // value already on the request.
                            transactionRequest.ExpiryDate = ((MsrEventArgs)eventArgs).GetCardExpiration();
                        }
                    }
                }
            }

            return transactionRequest;
        }
        #endregion
    }
}
