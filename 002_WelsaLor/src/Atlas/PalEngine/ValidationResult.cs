/*
 * Records one checked setting with its expected and actual values.
 */
namespace Atlas.PalEngine
{
    public struct ValidationResult
    {
        public string Setting;
        public string Expected;
        public string Actual;


        public ValidationResult(string setting, string expected, string actual)
        {
            Setting = setting;
            Expected = expected;
            Actual = actual;
        }
    }
}
