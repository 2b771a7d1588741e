using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Hermes.MSSql.dbinit;
using Xunit;

namespace Enterprise.Tests.Hermes
{
    public class MSSqlDbInitScriptTests
    {
        [Fact]
        public void FullCreateScriptHoldsEveryShippedScriptInGoSeparatedBatches()
        {
            var sw = new StringWriter();
            MSSqlDbInit.WriteFullDatabaseCreateScript(sw);
            var script = sw.ToString();

            var names = Regex.Matches(script, @"^-- (\S+)\r?$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "CreateSchema", "CreateRole", "SchemaVersion.sql", "LastOnline.sql", "SafTrans.sql", "SafTransResult.sql", "CbrCache.sql", "SetSchemaVersion_1" },
                names.Take(8));
            Assert.Equal(18, names.Count(n => n.EndsWith(".sql")) - 5);
            Assert.Equal("SetProcsVersion_3", names.Last());

            // Each procedure is created in schema hermes at the start of its own batch.
            var batches = Regex.Split(script, @"^GO\r?$", RegexOptions.Multiline);
            var creates = batches.Where(b => b.Contains("CREATE PROCEDURE")).ToArray();
            Assert.Equal(18, creates.Length);
            Assert.All(creates, b => Assert.Matches(@"^\s*(-- \S+\s+)?CREATE PROCEDURE hermes\.\w+", b));
            Assert.StartsWith("-- Set connection parameters", script);
        }
    }
}
