namespace RbaLib.Upp
{
    /// <summary>
    /// The AMEX Direct PIN key map (configuration 14/3): two key index characters, the first for
    /// AMEX Direct cards and the second for every other card. An empty map turns AMEX Direct off.
    /// </summary>
    internal sealed class AmexDirectPinSettings
    {
        public bool IsAmexDirectEnabled { get; }

        public char AmexDirectPinKeyId { get; }

        public char DefaultPinKeyId { get; }

        public AmexDirectPinSettings(string keyMap, char defaultPinKeyId)
        {
            keyMap = (keyMap ?? string.Empty).Trim();
            IsAmexDirectEnabled = keyMap.Length >= 2;
            AmexDirectPinKeyId = IsAmexDirectEnabled ? keyMap[0] : defaultPinKeyId;
            DefaultPinKeyId = IsAmexDirectEnabled ? keyMap[1] : defaultPinKeyId;
        }
    }
}
