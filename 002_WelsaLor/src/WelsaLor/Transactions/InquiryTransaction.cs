using Freeway.Clients.SoapWebReference;
using MsrLib;
using WelsaLor.Utilities;
using System;
using System.Linq;

namespace WelsaLor.Transactions
{
    /// <summary>
    /// Balance inquiry: reads the card, sends the tracks to Freeway as an authorization, and maps
    /// the reply.
    /// </summary>
    internal static class InquiryTransaction
    {
        internal static TransactionResponse Run(TransactionRequest request, SynolixLane lane)
        {
            if (request == null) { throw new ArgumentNullException(nameof(request)); }
            if (lane == null) { throw new ArgumentNullException(nameof(lane)); }

            // Determine whether we need to Start the HybridPos Service back up
            bool isStandaloneRequest = !lane.StartHybridPosRequest();

            lane.UpdateUIDeviceState(DeviceState.AwaitingSwipe);

            TransactionResponse cardReadResponse = GetCardRead.GetTrackData(request, lane, isStandaloneRequest);
            //Try to get the track data - see Section 5.5 in the Susanna Designs doc
            if (cardReadResponse.Decision != TransactionDecision.Approval.ToShortString()) { return cardReadResponse; } //If the response isn't approved, return the cardReadResponse from GetCardRead

            CardSwipeEvents cardSwipeEvents = GetCardSwipeEvents(cardReadResponse, lane);

            String terminalSerialNumber = MsrUtil.GetPoiDeviceIdentifier(lane.GetCurrentDevice()?.Properties);

            var ap = new FreewayAuthorizeProcessor(lane.Config, SusannaDmpClient.Instance, lane.Logger, terminalSerialNumber);

            //Send the tracks to FreeWay as an Authorization
            FigaroAuthorizeResponseData reply = ap.AuthorizePayment(request, null, cardSwipeEvents, false);

            return GetInquiryResponse(cardReadResponse, cardSwipeEvents, reply, request, lane);
        }

        /// <summary>
        /// Builds the swipe data sent to Freeway, with CardType taken from configuration for
        /// scanned cards or from a bin map prefix match otherwise.
        /// </summary>
        private static CardSwipeEvents GetCardSwipeEvents(TransactionResponse cardReadResponse, SynolixLane lane)
        {
            // The first non-null of masked number, Track2m or Track2 is used. If all three are
            // null, Contains throws.
            var cardNumber = cardReadResponse.MaskedCardNumber ?? cardReadResponse.Track2m ?? cardReadResponse.Track2;

            // Raw track 2 holds PAN=expiry. Only the PAN part is kept and masked, keeping 6
            // leading and 4 trailing digits, before the bin lookup.
            if (cardNumber.Contains("="))
                cardNumber = MaskUtil.GetMaskedPan(cardNumber.Split(new char[] { '=' })[0], 'X', 6, 4);

            var cardSwipeEvents = new CardSwipeEvents // To determine itoa processing
            {
                EntryMode = cardReadResponse.EntryMode,
                EncMode = cardReadResponse.EncMode,
                MsrType = cardReadResponse.MsrType,
                Track1 = cardReadResponse.Track1,
                Track1e = cardReadResponse.Track1e,
                Track1len = cardReadResponse.Track1len,
                Track2 = cardReadResponse.Track2,
                Track2e = cardReadResponse.Track2e,
                Track2len = cardReadResponse.Track2len,
                Tracke = cardReadResponse.Tracke,
                TrackKsn = cardReadResponse.TrackKsn
            };

            if (cardReadResponse.EntryMode == "scanned")
            {
                cardSwipeEvents.CardType = CardType.GetScannedCardType(lane.Config);
            }
            else
            {
                var binMapEntry = BinMapManager.GetBinMap()?.LookupPrefix(cardNumber);

                // Set it to what is configured in the bin map, if not set it to null
                cardSwipeEvents.CardType = binMapEntry?.CardType;
            }
            
            return cardSwipeEvents;
        }

        /// <summary>
        /// In the old hcagent, there were strict rules to reporting reply data (ie metadata related to the authorization)
        /// With introducing DPE, we believe those rules are no longer called for.  Therefore instead of filtering responses 
        /// it's OK to be more permissive and include additional reply data.
        /// </summary>
        private static TransactionResponse GetInquiryResponse(TransactionResponse cardReadResponse, CardSwipeEvents cardSwipeEvents, FigaroAuthorizeResponseData ard, TransactionRequest request, SynolixLane lane)
        {
            //Fill a transaction response with reply information
            var tr = new TransactionResponse // Fill out and send off a Transaction Response
            {
                RequestId = ard.RequestId, // Should be freeway.TransactionId or in this case reply_data.request_id
                ReceiptMessage = ard.receiptMessage,
                NetworkLabel = ard.networkLabel, // Might be gift card label (blackhawk)
                NetworkProgramId = ard.networkProgramId,
                AccountBalance = ard.AccountBalance,
                AvsCode = ard.AvsCode,
                AvsCodeRaw = ard.AvsCodeRaw,
                CvCode = ard.CvCode,
                CvCodeRaw = ard.CvCodeRaw,
                MaskedCardNumber = ard.accountNumberMasked ?? cardReadResponse.MaskedCardNumber,
                ExpiryDate = cardReadResponse.ExpiryDate,
                NameOnCard = cardReadResponse.NameOnCard,
                LaneId = request.LaneId,
                RequestType = request.TransactionType.ToString(),
                CardData = cardReadResponse.CardData,
                Token = ard.token,
                TokenExpiration = ard.tokenExpirationDate,
                CardIssuerName = ard.cardIssuerName ?? cardReadResponse.CardIssuerName,
                ErrorCode = ard.ReasonCode, // Either Attr or Group (0999 or 0900 or otherwise)
                Message = ard.HostResponseData.Message,
                ApprovalCode = ard.HostResponseData.ApprovalCode ?? request.VerbalAuthCode,
                EntryMode = cardReadResponse.EntryMode,
                CardTypeCode = cardReadResponse.CardTypeCode, //V12 (needed for accounting)
                SignatureRequired = false,
                ReconciliationId = ard.reconciliationId
            };

            // Not the ExpirationDate from the reply object, but the value from the track 2 
            if (cardReadResponse.Track2e != null)
            {
                // The check is on Track2e but the split is on Track2m, so Track2m must also hold
                // the PAN=data form.
                if (cardReadResponse.Track2e.Contains("="))
                {
                    var track2Fields = cardReadResponse.Track2m.Split(new char[] { '=' });

                    if (String.IsNullOrEmpty(tr.ExpiryDate))
                        tr.ExpiryDate = track2Fields[1].Substring(2, 2) + track2Fields[1].Substring(0, 2); // Return expDate as 4digits YYMM

                    if (String.IsNullOrEmpty(tr.MaskedCardNumber))
                        tr.MaskedCardNumber = MaskUtil.GetMaskedPan(track2Fields[0], 'X', 6, 4);
                }
            }
            else if (cardReadResponse.Track2 != null)
            {
                if (cardReadResponse.Track2.Contains("="))
                {
                    var track2Fields = cardReadResponse.Track2.Split(new char[] { '=' });
                    if (String.IsNullOrEmpty(tr.ExpiryDate))
                        tr.ExpiryDate = track2Fields[1].Substring(2, 2) + track2Fields[1].Substring(0, 2); // Return expDate as 4digits YYMM

                    if (String.IsNullOrEmpty(tr.MaskedCardNumber))
                        tr.MaskedCardNumber = MaskUtil.GetMaskedPan(track2Fields[0], 'X', 6, 4);
                }
            }

            // no reply.decision  -- Timeout roughly equals 90s//default ~60s on iS&F lib
            if (ard.Decision == null)
            {
                // The ND Priime lib will throw if trying to use GetNext with an expired transaction else will return null
                // Our current iS&F lib will not throw any exception but will return null
                lane.FillErrorResponse(tr, TransactionDecision.Failure.ToShortString(), ErrorCode.Unable_To_Reach_Freeway, ResourceStrings.ResourceStrings.Unable_To_Reach_Freeway);//"3122"
                tr.Decision = TransactionDecision.Failure.ToShortString();
            }
            else
            {
                // Only the first letter of the host decision is kept, to match the short decision
                // codes.
                tr.Decision = ard.Decision.Substring(0, 1); //("A, D, F, R")
            }

            // Clear tracks are returned only when the setting is on, the decision is Approval, the
            // card is a gift card, and the swipe was not encrypted.
            if (lane.Config.GetBoolSetting("gc.returnUnencryptedTrack", false) && tr.Decision == TransactionDecision.Approval.ToShortString()
                && cardSwipeEvents.CardType == "gc" && String.IsNullOrEmpty(cardSwipeEvents.EncMode))
            {
                if (!String.IsNullOrEmpty(cardSwipeEvents.Track1) || !String.IsNullOrEmpty(cardSwipeEvents.Track2))
                {
                    tr.Track1 = cardSwipeEvents.Track1;
                    tr.Track2 = cardSwipeEvents.Track2;
                }
            }
            
            return tr;
        }
    }
}
