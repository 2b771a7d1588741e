namespace WelsaLor.Util
{
    /// <summary>
    /// A source of settings by name; null when the source does not hold the setting.
    /// </summary>
    public interface IConfigProvider
    {
        object GetSetting(string name);
    }
}
