/*
 * Holds one card's token or number, expiry, CVV, type and masked form, built from the several
 * request and response shapes handled here. Each constructor fills Token and ExpiryDate and then
 * calls MakeMaskedNumber. That method derives a masked number only for the "credit" type and
 * clears it for any other type, so constructors that copy in a masked number must do so after the
 * chained constructor runs. ExpiryDate holds four characters, month first and then a two-digit
 * year, and the expiry accessors slice it.
 */
using System;

namespace WelsaLor.Utilities
{
    public class CardNumber
    {
        private const string CONFIGKEY_SUPPORTMLTOKENS = "supportMLTokenType";
        private const bool DEFAULT_SUPPORTMLTOKENS = false;
        /// <summary>
        /// Read once, when the type is first used. While this setting is off, both IsMlToken
        /// overloads return false.
        /// </summary>
        private static readonly bool supportMLTOKENS = ConfigurationManagerEx.GetBooleanSetting(
                CONFIGKEY_SUPPORTMLTOKENS,
                DEFAULT_SUPPORTMLTOKENS);

        

        /// <summary>
        /// Starts from the request's values, then lets each non-empty response field replace them;
        /// CardData may also reset CardType, Token and ExpiryDate. When the response has no masked
        /// number, MakeMaskedNumber runs again on the possibly updated type and token.
        /// </summary>
        public CardNumber(POSRequest preq, TransactionResponse trsp):this(preq)
        {
            if (!string.IsNullOrEmpty(trsp.Token)) Token = trsp.Token;
            if (!string.IsNullOrEmpty(trsp.ExpiryDate)) ExpiryDate = trsp.ExpiryDate;
            if (!string.IsNullOrEmpty(trsp.CardData)) MakeCardType(trsp.CardData);
            if (!string.IsNullOrEmpty(trsp.MaskedCardNumber)) MaskedCardNumber = trsp.MaskedCardNumber;
            else MakeMaskedNumber();
        }

        public CardNumber(POSRequest preq)
        {
            ExpiryDate = preq.ExpiryDate;
            CvNumber = preq.CvNumber;

            Token = !string.IsNullOrEmpty(preq.CardNumber) ? preq.CardNumber.TrimEnd() : preq.CardNumber; 
           
            CardPassword = preq.CardPassword;
            if (string.IsNullOrEmpty(preq.CardType))
            {
                if(!string.IsNullOrEmpty(Token)) CardType = StringEx.IsToken(Token)?"token":"credit";
            }
            else
            {
                // A type such as "token-XYZ" gives CardType "token" and TokenType "XYZ". Without a
                // dash, only CardType is set.
                string[] parts = preq.CardType.Split('-');
                if (parts.Length >= 2)                        
                TokenType = parts[1];
                CardType = parts[0];
            }
            MakeMaskedNumber();
        }

        /// <summary>
        /// With the setting on, a "token" request whose number starts with '8' counts as an ML
        /// token. The POSRequest overload applies the same rule.
        /// </summary>
        public static bool IsMlToken(TransactionRequest treq)
        {
            if (supportMLTOKENS && treq.CardType == "token")
            {
                if (treq.CardNumber?.Length > 0)
                {
                    return treq.CardNumber[0] == '8';
                }
            }

            return false;
        }

        public static bool IsMlToken(POSRequest preq)
        {
            if (supportMLTOKENS && preq.CardType == "token")
            {
                if (preq.CardNumber?.Length > 0)
                {
                    return preq.CardNumber[0] == '8';
                }
            }

            return false;
        }

        /// <summary>
        /// With three or more '|' parts, a block starting with "V=" is parsed by CardDataBlock for
        /// its cardType field; otherwise the first part is the type. Exactly two parts without "V="
        /// give a credit card whose second part holds the token and the expiry, separated by '='. A
        /// single part changes nothing.
        /// </summary>
        void MakeCardType(string cardType)
        {
            if (!string.IsNullOrEmpty(cardType))
            {
                // Might just specify type
                string[] parts = cardType.Split('|');
                if (parts.Length > 2)
                {
                    if (parts[0].StartsWith("V="))
                    {
                        var p = CardDataBlock.Parse(cardType);
                        this.CardType = p[CardDataField.cardType];
                    }
                    else
                        this.CardType = parts[0];
                }
                else
                {
                    if (!parts[0].StartsWith("V=") && parts.Length == 2)
					{
						this.CardType = "credit";
						string[] subparts = parts[1].Split('=');
						Token = subparts[0];
						// Swaps the two halves of the expiry, so "2705" becomes "0527".
						ExpiryDate = subparts[1].Substring(2, 2) + subparts[1].Substring(0, 2);
					}
                }
            }
        }

        public CardNumber(string number, string expiryDate, string cvNumber = null)
        {
            Token = number;
            ExpiryDate = expiryDate;
            CvNumber = cvNumber;
            MakeMaskedNumber();
        }

        public CardNumber(Freeway.Clients.SoapWebReference.TokenInformation ti)
            : this(ti.token, UtilityFuncs.MakeExpiryDate(ti.cardExpirationYear, ti.cardExpirationMonth))
        {
            MaskedCardNumber = ti.accountNumberMasked;
        }
        
        /// <summary>
        /// The chained constructor's MakeMaskedNumber sees no card type and sets MaskedCardNumber
        /// to null, so the response's masked number has to be copied after it.
        /// </summary>
        public CardNumber(TransactionResponse trsp)
            : this(trsp.Token, trsp.ExpiryDate)
        {
            MaskedCardNumber = trsp.MaskedCardNumber;
            if (!string.IsNullOrEmpty(trsp.Token)) CardType = "token";
           
        }

        public CardNumber(TransactionRequest treq)
            : this(treq.CardNumber, treq.ExpiryDate)
        {
            MaskedCardNumber = treq.MaskedCardNumber;
            CardType = treq.CardType;
        }

        public CardNumber(Freeway.Clients.SoapWebReference.RequestMessage rm)
        {
        if (rm.card != null && rm.card.accountNumber != null)
                MakeCardNumber(rm.card.accountNumber, rm.card.expirationMonth, rm.card.expirationYear, rm.card.cardType);
            else
                throw new NotSupportedException();
        }

        void MakeCardNumber(string token, string expiryMonth, string expiryYear, string cardType)
        {
            // A four-digit year keeps only its last two digits, so month "05" with year "2027"
            // gives ExpiryDate "0527".
            if (expiryYear.Length == 4)
                expiryYear = expiryYear.Substring(2, 2);

            MakeCardNumber(token, expiryMonth + expiryYear, cardType);
        }

        void MakeCardNumber(string token, string expiryDate, string cardType)
        {
            Token = token;
            ExpiryDate = expiryDate;
            CardType = cardType;
            MakeMaskedNumber();
        }

        /// <summary>
        /// Keeps the first six and the last four characters, so "1234567890123456" becomes
        /// "123456XXXXXX3456". For any other type, or when a masked value is already set,
        /// MaskedCardNumber becomes null.
        /// </summary>
        void MakeMaskedNumber()
        {
            if (CardType == "credit" && MaskedCardNumber == null && !string.IsNullOrEmpty(Token))
            {
                if(Token.Length>4)
                    MaskedCardNumber = Token.Substring(0, 6) + "XXXXXX" + Token.Substring(Token.Length - 4);
                
                    }
            else
                MaskedCardNumber = null;
        }
        
        /// <summary>
        /// Uses the masked number when there is one and otherwise takes the token's last four
        /// characters.
        /// </summary>
        public string LastFourDigits
        {
            get
            {
                if(!string.IsNullOrEmpty(MaskedCardNumber)) return MaskedCardNumber.Substring(MaskedCardNumber.Length - 4);
                else 
                return Token.Substring(Token.Length-4);
            }
        }

        public string Token { get; set;  }
        public string MaskedCardNumber { get; set; }
        public string MaskedLastFour { get { return new string('X', 12) + LastFourDigits; } }

        public string ExpiryDate { get;set;}

        public string SplitExpiryDate
        {
            get
            {
                return ExpiryDate.Substring(0, 2) + "/" + ExpiryDate.Substring(2, 2);
            }
        }
        public string CvNumber { get; set; }
        public string CardPassword { get; set; }
        public string CardType { get; set; }
        public string TokenType { get; set; }
        /// <summary>
        /// Both "token" and "atoken" count, but only when Token is not empty.
        /// </summary>
        public bool IsToken { get { return !(string.IsNullOrEmpty(Token)) && (CardType == "token" || CardType == "atoken"); } }

		public string ExpiryMonth
		{
			get
			{
				if (string.IsNullOrEmpty(ExpiryDate)) {
					return "";
				} else {
					return ExpiryDate.Substring(0, 2);
				}
			}
		}

		public string ExpiryYear
		{
			get
			{
				if (string.IsNullOrEmpty(ExpiryDate)) {
					return "";
				} else {
					// Assumes a year from 2000 to 2099, so "0527" gives "2027".
					return "20" + ExpiryDate.Substring(2, 2);
				}
			}
		}
    }
}
