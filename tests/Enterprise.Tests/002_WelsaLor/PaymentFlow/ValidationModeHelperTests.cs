using MsrLib;
using WelsaLor.Util;
using Xunit;

namespace Enterprise.Tests.WelsaLorPaymentFlow
{
    /// <summary>
    /// The supplemental MAC data the payment flow adds to a request and its host reply: only in
    /// Automatic validation mode, in the fixed order the device MACs them.
    /// </summary>
    public class ValidationModeHelperTests
    {
        [Fact]
        public void Automatic_mode_macs_store_terminal_and_invoice_on_the_request_and_the_decision_letter_on_the_reply()
        {
            var options = new PaymentOptions { ValidationMode = ValidationMode.Automatic };
            ValidationModeHelper.FillRequestSupplementalData(options, "S1", "T2", "INV3");
            Assert.Equal(new[] { "1", "S1", "T2", "INV3" }, options.SupplementalMacData);

            var reply = new HostResponseData();
            ValidationModeHelper.FillResponseSupplementalData(ValidationMode.Automatic, reply, "REQ", "INV3", "Approved", "100");
            Assert.Equal(new[] { "1", "REQ", "INV3", "A", "100" }, reply.SupplementalMacData);
        }

        [Fact]
        public void Other_modes_add_no_supplemental_data()
        {
            var options = new PaymentOptions { ValidationMode = ValidationMode.Disabled };
            ValidationModeHelper.FillRequestSupplementalData(options, "S1", "T2", "INV3");
            Assert.Null(options.SupplementalMacData);

            var reply = new HostResponseData();
            ValidationModeHelper.FillResponseSupplementalData(ValidationMode.FreewayMac, reply, "REQ", "INV3", "Approved", "100");
            Assert.Null(reply.SupplementalMacData);
        }
    }
}
