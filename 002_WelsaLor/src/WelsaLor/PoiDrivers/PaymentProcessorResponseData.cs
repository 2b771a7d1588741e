using MsrLib;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// What a payment processor (the gateway) answered: whether it approved, the result handed to
    /// the device, and the processor's own response object.
    /// </summary>
    public class PaymentProcessorResponseData
    {
        public bool IsApproved { get; set; }

        public HostResponseData HostResponseData { get; set; }

        public object ResponseObject { get; set; }
    }
}
