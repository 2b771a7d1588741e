/*
 * Holds the default audio file name for each of the thirteen cues keyed in AudioCueId. Each
 * constant shares its name with an AudioCueId key and equals that key's DefaultValue attribute, so
 * the two lists must change together.
 */
namespace RbaLib.Upp.Configuration.Audio
{
    internal static class DefaultAudioCueFiles
    {
        public const string Approved = "ENP021.OGG";
        public const string Declined = "ENP022.OGG";
        public const string StartCardReadInsert = "ENP100.OGG";
        public const string StartCardReadInsertSwipe = "ENP311.OGG";
        public const string StartCardReadInsertTap = "ENP368.OGG";
        public const string StartCardReadInsertTapSwipe = "ENP312.OGG";
        public const string StartCardReadSwipe = "ENP003.OGG";
        public const string StartCardReadTapSwipe = "ENP166.OGG";
        public const string StartCardReadTap = "ENP371.OGG";
        public const string EnterCardNumber = "ENS151.OGG";
        public const string RemoveCard = "ENP101.OGG";
        public const string EnterPinNumber = "ENS021.OGG";
        public const string Sign = "ENP165.OGG";
    }
}
