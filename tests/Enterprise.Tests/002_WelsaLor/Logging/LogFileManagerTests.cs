using System;
using System.IO;
using ICSharpCode.SharpZipLib.GZip;
using WelsaLor.Logging;
using Xunit;

namespace Enterprise.Tests.WelsaLorLogging
{
    public class LogFileManagerTests
    {
        [Fact]
        public void OldLogsAreGzippedAndTheOldestDeleted()
        {
            string dir = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    string f = Path.Combine(dir, "FCC-client-2026-01-0" + (i + 1) + ".log");
                    File.WriteAllText(f, "line " + i + " 4111111111111111\n");
                    File.SetLastWriteTimeUtc(f, DateTime.UtcNow.AddDays(-10 + i));
                }
                var mgr = new LogFileManager(new LogFileManagerConfig { LogDir = dir, CompressMode = CompressMode.GZip, CompressLogAfter = 1, DeleteLogsAfter = 3, BaseNames = new[] { "FCC-client" } });
                mgr.CleanOldLogFiles();
                var files = Directory.GetFiles(dir);
                Array.Sort(files);
                Assert.Equal(new[] { "FCC-client-2026-01-02.log.gz", "FCC-client-2026-01-03.log.gz", "FCC-client-2026-01-04.log" }, Array.ConvertAll(files, Path.GetFileName));
                using (var gz = new GZipInputStream(File.OpenRead(files[0])))
                using (var r = new StreamReader(gz))
                    Assert.Equal("line 1 4111111111111111\n", r.ReadToEnd());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
