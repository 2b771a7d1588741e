/*
 * Defines string keys for audio cues, grouped by a dotted prefix such as Payment or StartCardRead,
 * and tags each one with a Description of when it plays and a DefaultValue file name, both
 * readable through System.ComponentModel reflection. The DefaultValue names repeat the constants
 * in DefaultAudioCueFiles, so a file name changed in one place needs the same change in the other.
 */
using System.ComponentModel;

namespace RbaLib.Upp.Configuration.Audio
{
    internal static class AudioCueId
    {
        /// <summary>
        /// Attribute values are metadata only; editing a DefaultValue leaves the key string
        /// unchanged.
        /// </summary>
        [Description("Notifies the customer the payment was approved")]
        [DefaultValue("ENP021.OGG")]
        public const string Approved = "Payment.Approved";

        [Description("Notifies the customer that the payment was declined")]
        [DefaultValue("ENP022.OGG")]
        public const string Declined = "Payment.Declined";

        /// <summary>
        /// The seven StartCardRead keys cover every non-empty mix of Insert, Tap and Swipe, always
        /// naming the modes in that order, so InsertTapSwipe exists and no TapInsert form does.
        /// </summary>
        [Description("Played when a card read starts for Insert")]
        [DefaultValue("ENP100.OGG")]
        public const string StartCardReadInsert = "StartCardRead.Insert";

        [Description("Played when a card read starts for Insert and Swipe")]
        [DefaultValue("ENP311.OGG")]
        public const string StartCardReadInsertSwipe = "StartCardRead.InsertSwipe";

        [Description("Played when a card read starts for Insert and Tap")]
        [DefaultValue("ENP368.OGG")]
        public const string StartCardReadInsertTap = "StartCardRead.InsertTap";

        [Description("Played when a card read starts for Insert, Tap, and Swipe")]
        [DefaultValue("ENP312.OGG")]
        public const string StartCardReadInsertTapSwipe = "StartCardRead.InsertTapSwipe";

        [Description("Played when a card read starts for Swipe")]
        [DefaultValue("ENP003.OGG")]
        public const string StartCardReadSwipe = "StartCardRead.Swipe";

        [Description("Played when a card read starts for Tap and Swipe")]
        [DefaultValue("ENP166.OGG")]
        public const string StartCardReadTapSwipe = "StartCardRead.TapSwipe";

        [Description("Played when a card read starts for Tap")]
        [DefaultValue("ENP371.OGG")]
        public const string StartCardReadTap = "StartCardRead.Tap";

        [Description("Prompts the customer to enter their card number")]
        [DefaultValue("ENS151.OGG")]
        public const string EnterCardNumber = "ManualEntry.EnterCardNumber";

        [Description("Prompts the customer to remove their card")]
        [DefaultValue("ENP101.OGG")]
        public const string RemoveCard = "Payment.RemoveCard";

        /// <summary>
        /// This key puts its action last, PinNumber.Enter, while EnterCardNumber uses the
        /// ManualEntry.EnterCardNumber form.
        /// </summary>
        [Description("Prompts the customer to enter their PIN number")]
        [DefaultValue("ENS021.OGG")]
        public const string EnterPinNumber = "PinNumber.Enter";

        [Description("Prompts the customer to sign on the device")]
        [DefaultValue("ENP165.OGG")]
        public const string Sign = "Payment.Sign";
    }
}
