/*
 * Languages taken by changeSystemLanguage and the keypad PIN prompts, plus Unknown.
 */
namespace melmelor
{
    public enum LanguageCode
    {
        English,
        French,
        CHINESE,
        SPANISH,
        PORTUGUESE,
        GERMAN,
        DUTCH,
        ITALIAN,
        RUSSIAN,
        POLISH,
        SWEDISH,
        Unknown
    }
}
