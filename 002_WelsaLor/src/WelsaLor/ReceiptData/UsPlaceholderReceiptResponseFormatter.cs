/*
 * Writes a sample receipt body: a starred banner that names the transaction, a status line, an
 * optional total and three card rows. The card rows write the tokens %CARDTYPE%, %ENTRYMODE% and
 * %MASKEDPAN% as literal text.
 */
using System;
using MsrLib.Logging;

namespace WelsaLor.ReceiptData
{
    /// <summary>
    /// Sample structured receipt formatter for US merchants.  This is an example of how to create
    /// a new app specific receipt formatter.
    /// </summary>
    public class UsPlaceholderReceiptResponseFormatter : StructuredReceiptResponseFormatter
    {
        public UsPlaceholderReceiptResponseFormatter(IReceiptSettings settings, IMsrLogger logger) : base(settings, logger)
        {
        }

        public override bool DisplayCurrencyIsoCodeOnReceiptDefault
        {
            get
            {
                return false;
            }
        }

        protected override void RenderReceiptData(ReceiptFormatter rf, ReceiptData rd)
        {
            // Purchases choose their banner by TransactionMode. Other types print their enum name
            // in upper case, so TransactionType.Void gives the banner VOID.
            if (rd.TransactionType == TransactionType.Purchase)
            {
                // for authonly transactions we always print AUTHORIZATION
                if (rd.TransactionMode == TransactionMode.AuthOnly)
                {
                    rf.WriteBanner('*', "AUTHORIZATION");
                }
                else
                {
                    rf.WriteBanner('*', "PURCHASE");
                }
            }
            else
            {
                rf.WriteBanner('*', rd.TransactionType.ToString().ToUpperInvariant());
            }

            // Approval takes priority over call-issuer, and any other result prints DECLINED. The
            // status text goes in the middle argument.
            if (rd.IsApproved)
            {
                rf.WriteLine(null, "APPROVED", null);
            }
            else if (rd.IsCallIssuer)
            {
                rf.WriteLine(null, "CALL ISSUER", null);
            }
            else
            {
                rf.WriteLine(null, "DECLINED", null);
            }
            rf.WriteBlankLine();

            // The offset is set after the status lines, so it affects only the rows below it.
            rf.SetCol2Offset(15);

            // The Total line is left out when no total is present, but the blank line after it is
            // always written.
            if (rd.TransactionTotal.HasValue)
            {
                rf.WriteLine("Total:", null, FormatCurrency(rd.TransactionTotal.Value));
            }
            rf.WriteBlankLine();

            rf.Write2Col("Card Type", "%CARDTYPE%");
            rf.Write2Col("Card Entry", "%ENTRYMODE%");
            rf.Write2Col("Acct #", "%MASKEDPAN%");
        }
    }
}
