extern alias PalEngine008;
using System.Collections;
using System.IO;
using PalEngine008::Atlas.PalEngine;
using Xunit;

namespace Enterprise.Tests.AtlasPalEngine
{
    public class PalEngineHelpersTests
    {
        [Fact]
        public void StringReplacerFormatsNamedFieldsWithAlignmentAndFormat()
        {
            var values = new Hashtable { ["name"] = "pkg", ["n"] = 10 };
            Assert.Equal("pkg:   10:a {x}", StringReplacer.Format(System.Globalization.CultureInfo.InvariantCulture, "{name}:{n,5}:{n:x} {{x}}", values));
        }

        [Fact]
        public void StringReplacerRejectsAnUnclosedField()
        {
            Assert.Throws<System.FormatException>(() => StringReplacer.Format("{name", new Hashtable { ["name"] = 1 }));
        }

        [Fact]
        public void InterProcessLockIsHeldUntilReleased()
        {
            var name = Path.Combine(Path.GetTempPath(), "pal-lock-" + System.Guid.NewGuid().ToString("N"));
            var first = new PalInterProcessLock(name);
            Assert.True(first.Lock(1000));
            var failed = false;
            var t = new System.Threading.Thread(() => failed = !new PalInterProcessLock(name).Lock(200));
            t.Start(); t.Join();
            Assert.True(failed);
            first.Release();
            var took = false;
            t = new System.Threading.Thread(() => { var other = new PalInterProcessLock(name); took = other.Lock(1000); other.Release(); });
            t.Start(); t.Join();
            Assert.True(took);
        }
    }
}
