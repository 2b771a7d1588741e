using MsrLib;
using WelsaLor.TransFlow;

namespace WelsaLor.PoiDrivers
{
    /// <summary>
    /// Contains parameters which are the same for each of a collection of PaymentDeviceEventArgs
    /// </summary>
    public class PaymentDriverPaymentOptions : MsrLib.PaymentOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PaymentDriverPaymentOptions"/> class.
        /// </summary>
        public PaymentDriverPaymentOptions()
        { }

        /// <summary>
        /// Gets or sets a value indicating whether [suppress signature].
        /// </summary>
        /// <value><c>true</c> if [suppress signature]; otherwise, <c>false</c>.</value>
        public bool SuppressSignature;

        /// <summary>
        /// Gets or sets the signature format.
        /// </summary>
        /// <value>The signature format.</value>
        public SignatureFormatType SignatureFormat;

        /// <summary>
        /// Gets or sets the saf mode.
        /// </summary>
        /// <value>The saf mode.</value>
        public StoreAndForwardMode SafMode;

        /// <summary>
        /// Gets or sets a value indicating whether [enable dcc].
        /// </summary>
        /// <value><c>true</c> if [enable dcc]; otherwise, <c>false</c>.</value>
        public bool EnableDCC;

        /// <summary>
        /// Gets or sets the type of the industry.
        /// </summary>
        /// <value>The type of the industry.</value>
        public string IndustryType;
    }
}
