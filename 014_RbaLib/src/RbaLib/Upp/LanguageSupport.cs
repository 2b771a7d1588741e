namespace RbaLib.Upp
{
    /// <summary>
    /// The languages of the terminal (configuration 7/3 and 7/2): how many it offers and the index
    /// ("1" to "3") of the default one.
    /// </summary>
    internal sealed class LanguageSupport
    {
        public int Count { get; }

        public string Default { get; }

        public LanguageSupport(int count, string defaultLanguage)
        {
            Count = count;
            Default = defaultLanguage;
        }
    }
}
