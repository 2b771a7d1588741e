/*
 * Holds the enums that describe a card transaction, plus static helpers that read and write values
 * in a TagsObject. The helpers use ConfigObject tables to make their decisions: terminal flags,
 * EMV RID/AID lists, BIN ranges and per-brand contactless limits. From these they decide the card
 * brand and class, cashback, technical fallback, SAF eligibility and full EMV data, and they
 * validate the PAN and expiry. Most helpers branch on the CARD_ENTRY_METHOD tag and then on the
 * t4F_AID tag or the t5A_APP_PAN tag, so those tags must be set before the helpers are called. An
 * instance only bundles references to config, tags, device and host objects, and none of the
 * static helpers use them.
 */
using System;
using System.Globalization;

namespace ZalroNo
{
    internal class TxnObject : IDisposable
    {
        /// <summary>
        /// Enum values travel through TagsObject as plain ints (SetIntValue with a cast, and
        /// GetIntValue cast back), so the numeric value of each member must stay stable.
        /// </summary>
        public enum AccountType
        {
            Checking = 0,
            Savings = 1,
            Default = 2
        };

        public enum AvsResult
        {
            None = 0,
            Retry = 1,
            NotSupported = 2,
            NotChecked = 3,
            NoMatch = 4,
            Match = 5,
            ZipMatchAddressNotChecked = 6,
            ZipMatchAddressNoMatch = 7,
            ZipNoMatchAddressMatch = 8,
            ZipNotCheckedAddressMatch = 9
        };

        public enum CardBrand
        {
            Unknown = 0,
            Visa = 1,
            VisaDebit = 2,
            MasterCard = 3,
            MasterCardMaestro = 4,
            Amex = 5,
            Discover = 6,
            DinersClub = 7,
            JCB = 8,
            Interac = 9,
            ProprietaryCard = 10
        };

        public enum CardEntryMethod
        {
            NotEntered = 0,
            Manual = 1,
            Msr = 2,
            MsrContactless = 3,
            EmvInserted = 4,
            EmvContactless = 5
        };

        public enum ContactlessSupportType
        {
            None = 0,
            PINPad = 1,
            Reader = 2
        };

        public enum CvvPresence
        {
            NotEnabled = 0,
            NotProvided = 1,
            Present = 2,
            Illegible = 3,
            NotImprinted = 4
        };

        public enum CvvResult
        {
            None = 0,
            Unknown = 1,
            NotSupported = 2,
            NotChecked = 3,
            NoMatch = 4,
            Match = 5
        };

        public enum DeviceConnectionType
        {
            CustomObject = -1,
            SerialPort = 0,
            Ethernet = 1,
            UsbHid = 2
        };

        public enum EmvTxnData
        {
            None = 0,
            Partial = 1,
            Full = 2
        };

        public enum Fallback
        {
            None = 0,
            BrandNotPresent = 1,
            Technical = 2
        };

        public enum HostResult
        {
            None = 0,
            UnableToConnect = 1,
            Approved = 2,
            Declined = 3,
            Reversal = 4,
            PendingReversalFailed = 5,
            AdminCompleted = 6,
            AdminOutOfBalance = 7
        };

        public enum KeyManagement
        {
            None = 0,
            DUKPT = 1,
            MasterSession = 2
        };

        public enum Language
        {
            English = 0,
            French = 1
        };

        public enum ReversalType
        {
            None = 0,
            Timeout = 1,
            Concentrator = 2,
            MAC = 3,
            Decryption = 4,
            ChipError = 5,
            ChipDecline = 6,
            Pending = 7
        };

        public enum TxnClass
        {
            Admin = 0,
            Credit = 1,
            Debit = 2,
            GiftCard = 3,
            PromptCreditDebit = 4
        };

        public enum TxnOutcome
        {
            NotCompleted = 0,
            NotCompletedCardRemoved = 1,
            NotCompletedUseOtherCard = 2,
            ApprovedOnline = 3,
            ApprovedOffline = 4,
            ApprovedMerchantStandin = 5,
            DeclinedOnline = 6,
            DeclinedOffline = 7,
            DeclinedChipReversal = 8,
            AdminCompleted = 9,
            AdminOutOfBalance = 10,
            PINOperationSuccessful = 11
        };

        public enum TxnStatus
        {
            OK = 0,
            TransactionError = 1,
            TransactionCancelled = 2,
            UserCancelled = 3,
            UserTimeout = 4,
            UserCardRemoved = 5,
            UserRetriesExceeded = 6,
            PINPadTimeout = 7,
            PINPadMessageError = 8,
            PINPadDataError = 9,
            PINPadNotInitialized = 10,
            PINPadCardReadError = 11,
            ReaderTimeout = 12,
            ReaderMessageError = 13,
            ReaderDataError = 14,
            HostMessageError = 15,
            HostConfigError = 16,
            HostKeyError = 17,
            HostConnectError = 18,
            HostTransmitError = 19,
            HostReceiveError = 20,
            HostTimeout = 21,
            PINVerificationNotSupportedByCard = 22,
            PINVerificationFailed = 23
        };

        public enum TxnType
        {
            Purchase = 0,
            Return = 1,
            VoidPurchase = 2,
            VoidReturn = 3,
            PreAuth = 4,
            VoidPreAuth = 5,
            Completion = 6,
            AuthOnly = 7,
            ForcePostPurchase = 8,
            TelephoneAuthorizedPurchase = 9,
            MailOrderTelephoneOrderPurchase = 10,
            FloorLimitPurchase = 11,
            Adjustment = 12,
            CashAdvance = 13,
            BalanceEnquiry = 14,
            HostParameterDownload = 15,
            KeyRequest = 16,
            Settlement = 17,
            PINVerify = 18,
            PINSet = 19,
            PINChange = 20
        };

        public TxnRecord TxnRecordObj;
        public ConfigObject ConfigObj = null;
        public TagsObject TagsObj = null;
        public IPINPad PINPadObj = null;
        public IReader ReaderObj = null;
        public IHost HostObj = null;

        // ISO country codes
        public const int IsoCountryCanada = 124;
        public const int IsoCountryUsa = 840;
        public const int IsoCountryMexico = 484;
        /// <summary>
        /// Indexed by the int value of Language, so English is 0 and French is 1, and the order
        /// must match the enum.
        /// </summary>
        private static string[] LanguageList = new string[] { "English", "Français" };
        /// <summary>
        /// Any Language value outside 0 to 1 indexes past the array and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string LanguageToString(Language value)
        {
            return (LanguageList[(int)value]);
        }

        /// <summary>
        /// Expects the numeric form of the enum as text: "1" parses to 1 and returns "Français".
        /// Text that is not a number makes Convert.ToInt16 throw.
        /// </summary>
        public static string LanguageToString(string value)
        {
            return (LanguageList[Convert.ToInt16(value, CultureInfo.InvariantCulture)]);
        }

        /// <summary>
        /// Only config and tags are stored here; the record and the PIN pad, reader and host
        /// references start null.
        /// </summary>
        public TxnObject(ConfigObject configObj, TagsObject tagsObj)
        {
            TxnRecordObj = null;
            ConfigObj = configObj;
            TagsObj = tagsObj;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Cashback needs all four of these: the terminal flag enabled, entry by Msr or
        /// EmvInserted, the Debit class, and the Purchase type. Contactless and manual entry always
        /// return false.
        /// </summary>
        public static bool IsCashbackAllowed(TagsObject tagsObj, ConfigObject configObj)
        {
            if (!configObj.Terminal.EnableDebitCashback)
            {
                return (false);     // failsafe - don't allow cashback if not enabled
            }

            CardEntryMethod cardEntryMethod = (CardEntryMethod)tagsObj.GetIntValue(TagsObject.Element.CARD_ENTRY_METHOD);
            if (cardEntryMethod == CardEntryMethod.Msr || cardEntryMethod == CardEntryMethod.EmvInserted)
            {
                int txnClass = tagsObj.GetIntValue(TagsObject.Element.TXN_CLASS);
                TxnType txnType = (TxnType)tagsObj.GetIntValue(TagsObject.Element.TXN_TYPE);
                if (txnClass == (int)TxnClass.Debit && txnType == TxnType.Purchase)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// The method is not idempotent, because each call adds cashbackAmount to the primary
        /// amount again. A zero or negative amount leaves every tag untouched.
        /// </summary>
        public static void SetCashbackAmount(int cashbackAmount, TagsObject tagsObj)
        {
            if (cashbackAmount <= 0)
            {
                return;
            }

            tagsObj.SetIntValue(TagsObject.Element.CASHBACK_AMOUNT, cashbackAmount);

            // The primary amount becomes purchase plus cashback. For example, a primary amount of
            // 1000 with a cashback of 500 stores 1500.
            int amount = tagsObj.GetIntValue(TagsObject.Element.t9F02_PRIMARY_AMOUNT);
            tagsObj.SetIntValue(TagsObject.Element.t9F02_PRIMARY_AMOUNT, cashbackAmount + amount);

            int entryMethod = tagsObj.GetIntValue(TagsObject.Element.CARD_ENTRY_METHOD);
            // The secondary amount is written only for inserted EMV cards. For the RID the comment
            // marks as INTERAC it is 0; for every other RID it is the cashback. The t4F_AID tag
            // must hold at least 10 characters for Substring.
            if (entryMethod == ((int)CardEntryMethod.EmvInserted))
            {
                string aid = tagsObj.GetStringValue(TagsObject.Element.t4F_AID);
                if (aid.Substring(0, 10) == "A000000277")   // INTERAC
                {
                    tagsObj.SetIntValue(TagsObject.Element.t9F03_SECONDARY_AMOUNT, 0);
                }
                else
                {
                    tagsObj.SetIntValue(TagsObject.Element.t9F03_SECONDARY_AMOUNT, cashbackAmount);
                }
            }

            return;
        }

        /// <summary>
        /// Luhn check that works from the rightmost digit leftwards. Each odd step adds the digit
        /// as it is; each even step doubles the digit and subtracts 9 when the result is above 9.
        /// For example, "79927398713" sums to 70, so it passes.
        /// </summary>
        public static bool Mod10Check(string pan)
        {
            // A single digit or an empty string is rejected before the loop.
            if (pan.Length < 2)
            {
                return (false);
            }

            char[] digits = pan.ToCharArray();
            int sum = 0;
            int n = pan.Length - 1;
            do
            {
                sum = sum + ((int)digits[n] - '0');
                // This exit handles an odd-length PAN, where the leftmost digit is added undoubled
                // and has no pair to double.
                if (--n < 0)
                {
                    break;
                }

                int t = ((int)digits[n] - '0') * 2;
                // Subtracting 9 equals adding the two digits of the doubled value: 8 doubles to
                // 16, and 16 - 9 = 7 = 1 + 6.
                if (t > 9)
                {
                    t = t - 9;
                }
                sum = sum + t;
                n--;
            } while (n >= 0);

            if ((sum % 10) == 0)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// The expiry is read as YYMM against the local clock. It is accepted only when it is a
        /// later month of the current year, or falls in the 20 years after that.
        /// </summary>
        public static bool ExpiryDateCheck(string expiryDate)
        {
            // Exactly four characters are required; both halves are then parsed with
            // Convert.ToInt16, which throws on text that is not a number.
            if (expiryDate.Length != (2 + 2))
            {
                return (false);
            }

            int year = DateTime.Now.Year;
            int month = DateTime.Now.Month;
            // The two-digit year is always placed in the 2000s, so "29" becomes 2029.
            int cardYear = 2000 + Convert.ToInt16(expiryDate.Substring(0, 2), CultureInfo.InvariantCulture);
            int cardMonth = Convert.ToInt16(expiryDate.Substring(2, 2), CultureInfo.InvariantCulture);

            if (cardYear > year)
            {
                // A year exactly 20 ahead is accepted only for months before the current one. With
                // the clock in month 6, months 01 to 05 pass and 06 or later fail.
                if (cardYear < year + 20)
                {
                    return (true);
                }
                else if (cardYear == year + 20)
                {
                    if (cardMonth < month)
                    {
                        return (true);
                    }
                }
            }
            else if (cardYear == year)
            {
                // The current month itself is treated as expired. With the clock in month 6, "06"
                // fails and "07" passes.
                if (cardMonth > month)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Fallback is allowed by default. It is refused only when the AID is found in config and
        /// its EnableFallback flag is off; a missing AID, an unknown RID or an unknown AID all
        /// return true.
        /// </summary>
        public static bool IsTechnicalFallbackAllowed(TagsObject tagsObj, ConfigObject configObj)
        {
            string aid = tagsObj.GetStringValue(TagsObject.Element.t4F_AID);
            if (aid == null || aid.Length == 0)
            {
                return (true);
            }

            int ridIndex;
            // The first 10 characters of the AID select the RID entry, and the first 14 characters
            // select the AID entry under it. The AID must therefore hold at least 14 characters
            // once the RID is found.
            if ((ridIndex = configObj.RetrieveEmvRidIndex(aid.Substring(0, 10))) < 0)
            {
                return (true);
            }

            int aidIndex;
            if ((aidIndex = configObj.RetrieveEmvAidIndex(ridIndex, aid.Substring(0, 14))) < 0)
            {
                return (true);
            }

            if (configObj.RIDList[ridIndex].AIDList[aidIndex].EnableFallback)
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Only the Credit and Debit classes can qualify. Credit allows six types, and Debit allows
        /// only Completion and VoidPreAuth; every other class returns false.
        /// </summary>
        public static bool IsSafTransaction(TxnType txnType, TxnClass txnClass)
        {
            if (txnClass == TxnClass.Credit)
            {
                if (txnType == TxnType.TelephoneAuthorizedPurchase || txnType == TxnType.Completion || txnType == TxnType.Return || txnType == TxnType.VoidPurchase || txnType == TxnType.VoidReturn || txnType == TxnType.VoidPreAuth)
                {
                    return (true);
                }
            }
            else if (txnClass == TxnClass.Debit)
            {
                if (txnType == TxnType.Completion || txnType == TxnType.VoidPreAuth)
                {
                    return (true);
                }
            }

            return (false);
        }

        /// <summary>
        /// Purchase, pre-authorization, auth-only, cash advance and the PIN operation types return
        /// true before the AID is looked at. Any other type falls through to the AID prefix tests.
        /// </summary>
        public static bool IsFullEmvDataTransaction(TxnType txnType, string aid)
        {
            if (txnType == TxnType.AuthOnly || txnType == TxnType.PreAuth || txnType == TxnType.Purchase)
            {
                return (true);
            }

            if (txnType == TxnType.CashAdvance)
            {
                return (true);
            }

            if (txnType == TxnType.PINSet || txnType == TxnType.PINChange || txnType == TxnType.PINVerify)
            {
                return (true);
            }

            // To get here, aid must hold at least 10 characters, or Substring throws.
            if (aid.Substring(0, 10) == "A000000277")    // INTERAC
            {
                return (true);
            }

            // The length guard lets a 10- to 13-character AID reach the final false without
            // throwing.
            if (aid.Length >= (10 + 4) && aid.Substring(0, 10 + 4) == "A0000000043060")    // MASTERCARD SIMPLIFIED MAESTRO PAYPASS
            {
                return (true);
            }

            return (false);
        }

        /// <summary>
        /// Works out the brand and also stores it in the CARD_BRAND tag. The early Unknown returns
        /// skip that write, so the tag keeps whatever value it had before.
        /// </summary>
        public static CardBrand SetCardBrand(ConfigObject configObj, TagsObject tagsObj)
        {
            CardBrand cardBrand = CardBrand.Unknown;

            CardEntryMethod cardEntryMethod = (CardEntryMethod)tagsObj.GetIntValue(TagsObject.Element.CARD_ENTRY_METHOD);
            // For EMV entry, the brand comes from the AID. The RID and the full AID must both
            // exist in config before the switch runs, so an AID the terminal does not support
            // yields Unknown.
            if (cardEntryMethod == CardEntryMethod.EmvInserted || cardEntryMethod == CardEntryMethod.EmvContactless)
            {
                int ridIndex;
                string aid = tagsObj.GetStringValue(TagsObject.Element.t4F_AID);
                if (aid.Length < 10)
                {
                    return (CardBrand.Unknown);
                }

                string rid = aid.Substring(0, 10);
                if ((ridIndex = configObj.RetrieveEmvRidIndex(rid)) < 0)
                {
                    return (CardBrand.Unknown);
                }
                if (configObj.RetrieveEmvAidIndex(ridIndex, aid) < 0)
                {
                    return (CardBrand.Unknown);
                }

                switch (aid.Substring(0, 10))
                {
                    case "A000000003":
                        cardBrand = CardBrand.Visa;
                        break;
                    case "A000000004":
                        // The MasterCard RID is split by the four characters that follow it. This
                        // assumes the AID has at least 14 characters, or Substring throws.
                        if (aid.Substring(10, 4) == "3060")    // change for Simplified Maestro
                        {
                            cardBrand = CardBrand.MasterCardMaestro;
                        }
                        else
                        {
                            cardBrand = CardBrand.MasterCard;
                        }
                        break;
                    case "A000000152":
                        cardBrand = CardBrand.Discover;
                        break;
                    case "A000000025":
                        cardBrand = CardBrand.Amex;
                        break;
                    case "A000000065":
                        cardBrand = CardBrand.JCB;
                        break;
                    case "A000000277":
                        cardBrand = CardBrand.Interac;
                        break;
                    // An RID that is configured but not listed here stays Unknown, and Unknown is
                    // still written to the tag.
                    default:
                        break;
                }
            }
            else
            {
                // Manual, Msr, MsrContactless and NotEntered all go through the BIN range table,
                // which takes its brand from the matching range.
                string pan = tagsObj.GetStringValue(TagsObject.Element.t5A_APP_PAN);
                if (pan.Length < 10)    // Interac pan may be 10 to 25 digits
                {
                    return (CardBrand.Unknown);
                }
                int rangeIndex = configObj.GetBinRange(pan);
                if (rangeIndex < 0)
                {
                    return (CardBrand.Unknown);
                }
                cardBrand = configObj.BINRanges[rangeIndex].CardBrand;
            }

            tagsObj.SetIntValue(TagsObject.Element.CARD_BRAND, (int)cardBrand);

            return (cardBrand);
        }

        /// <summary>
        /// Writes the TXN_CLASS tag and returns true once a class has been found. On any lookup
        /// failure it returns false and leaves the tag as it was.
        /// </summary>
        public static bool SetCardType(ConfigObject configObj, TagsObject tagsObj)
        {
            CardEntryMethod cardEntryMethod = (CardEntryMethod)tagsObj.GetIntValue(TagsObject.Element.CARD_ENTRY_METHOD);
            if (cardEntryMethod == CardEntryMethod.EmvInserted || cardEntryMethod == CardEntryMethod.EmvContactless)
            {
                int ridIndex;
                string aid = tagsObj.GetStringValue(TagsObject.Element.t4F_AID);
                // On the EMV path, aid must hold at least 10 characters; unlike SetCardBrand,
                // there is no length guard here.
                string rid = aid.Substring(0, 10);
                if ((ridIndex = configObj.RetrieveEmvRidIndex(rid)) < 0)
                {
                    return (false);
                }
                int aidIndex;
                if ((aidIndex = configObj.RetrieveEmvAidIndex(ridIndex, aid)) < 0)
                {
                    return (false);
                }
                // The EMV class comes from the configured AID entry, not from the BIN table.
                TxnClass txnClass = configObj.RIDList[ridIndex].AIDList[aidIndex].CardType;
                tagsObj.SetIntValue(TagsObject.Element.TXN_CLASS, (int)txnClass);
                return (true);
            }
            else if (cardEntryMethod == CardEntryMethod.Manual)
            {
                string pan = tagsObj.GetStringValue(TagsObject.Element.t5A_APP_PAN);
                if (pan.Length < 10)
                {
                    return (false);
                }
                int rangeIndex = configObj.GetBinRange(pan);
                if (rangeIndex < 0)
                {
                    return (false);
                }
                TxnClass txnClass = configObj.BINRanges[rangeIndex].CardType;

                // For keyed entry, a BIN range classed as Debit is rejected, and TXN_CLASS is not
                // written.
                if (txnClass == TxnClass.Debit)
                {
                    return (false);    // return false if not accepted
                }

                tagsObj.SetIntValue(TagsObject.Element.TXN_CLASS, (int)txnClass);
                return (true);
            }
            else
            {
                // Swiped and other non-EMV, non-manual entry accept any class that the BIN range
                // gives.
                string pan = tagsObj.GetStringValue(TagsObject.Element.t5A_APP_PAN);
                if (pan.Length < 10)
                {
                    return (false);
                }
                int rangeIndex = configObj.GetBinRange(pan);
                if (rangeIndex < 0)
                {
                    return (false);
                }
                TxnClass txnClass = configObj.BINRanges[rangeIndex].CardType;

                tagsObj.SetIntValue(TagsObject.Element.TXN_CLASS, (int)txnClass);
                return (true);
            }
        }

        /// <summary>
        /// Takes the t9F27 value as a hex string and keeps only the top two bits of its first byte.
        /// For example, "80" gives 0x80, "43" gives 0x40 and "1F" gives 0x00.
        /// </summary>
        public static byte GetCryptogramType(string t9F27)
        {
            // A null or empty value throws PTxEException, naming the missing element in the
            // operator message text.
            if (t9F27 == null || t9F27.Length == 0)
            {
                throw new PTxEException(Message.GetOperatorText(Message.OperatorMessageID.MISSING_OR_INVALID_DATA_ELEMENT) + ": " + TagsObject.Element.t9F27_CRYPTO_INFO_DATA.ToString());
            }

            return (byte)(MsrLib.HexUtil.HexToBytes(t9F27)[0] & 0xC0);
        }

        /// <summary>
        /// Returns the highest limit among the Visa, MasterCard, Interac and Amex contactless
        /// settings only, with a floor of 0. If every limit is 0 or negative, the result is 0.
        /// </summary>
        public static int GetOverallContactlessTransactionLimit(ConfigObject configObj)
        {
            int limit = 0;

            if (configObj.Contactless.Visa.ContactlessTransactionLimit > limit)
                limit = configObj.Contactless.Visa.ContactlessTransactionLimit;
            if (configObj.Contactless.MasterCard.ContactlessTransactionLimit > limit)
                limit = configObj.Contactless.MasterCard.ContactlessTransactionLimit;
            if (configObj.Contactless.Interac.ContactlessTransactionLimit > limit)
                limit = configObj.Contactless.Interac.ContactlessTransactionLimit;
            if (configObj.Contactless.Amex.ContactlessTransactionLimit > limit)
                limit = configObj.Contactless.Amex.ContactlessTransactionLimit;

            return (limit);
        }
    }
}
