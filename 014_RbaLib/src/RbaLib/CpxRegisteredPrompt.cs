namespace RbaLib
{
    /// <summary>
    /// A prompt text the terminal shows for secure entry, registered with "56." under its slot
    /// index and the MAC that authorises the text.
    /// </summary>
    internal sealed class CpxRegisteredPrompt
    {
        public CpxRegisteredPrompt(string text, int index, string mac)
        {
            Text = text;
            Index = index;
            Mac = mac;
        }

        public string Text { get; private set; }

        public int Index { get; private set; }

        public string Mac { get; private set; }
    }
}
