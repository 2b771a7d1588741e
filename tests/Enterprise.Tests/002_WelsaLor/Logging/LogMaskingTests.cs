using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Freeway.Clients.SoapWebReference;
using MsrLib.Logging;
using WelsaLor.Utilities;
using Xunit;

namespace Enterprise.Tests.WelsaLorLogging
{
    /// <summary>
    /// The masking writer the log serializers write messages through.
    /// </summary>
    public class LogMaskingTests
    {
        private static string WriteLogEntry(ScrubPolicy policy)
        {
            var sw = new StringWriter();
            using (var xw = new ScrubbingXmlWriter(XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }), policy))
            {
                xw.WriteStartElement("card");
                xw.WriteAttributeString("holder", "JANE DOE");
                xw.WriteElementString("accountNumber", "4111111111111111");
                xw.WriteElementString("expirationMonth", "12");
                xw.WriteEndElement();
            }
            return sw.ToString();
        }

        [Fact]
        public void CardNumberInALogEntryIsMaskedToItsLengthWhenWritten()
        {
            var policy = new ScrubPolicy();
            policy.AddElement("accountNumber");

            string logged = WriteLogEntry(policy);

            Assert.DoesNotContain("4111111111111111", logged);
            Assert.Contains("<accountNumber>****************</accountNumber>", logged);
            Assert.Contains("<expirationMonth>12</expirationMonth>", logged);
            Assert.Contains("holder=\"JANE DOE\"", logged);
        }

        [Fact]
        public void TextOfAMaskedElementAfterAChildElementIsMaskedToo()
        {
            var policy = new ScrubPolicy();
            policy.AddElement("track");
            var sw = new StringWriter();
            using (var xw = new ScrubbingXmlWriter(XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }), policy))
            {
                xw.WriteStartElement("track");
                xw.WriteString("4111");
                xw.WriteElementString("sep", "");
                xw.WriteString("111111111111");
                xw.WriteEndElement();
            }

            Assert.Equal("<track>****<sep />************</track>", sw.ToString());
        }

        [Fact]
        public void GatewayRequestIsLoggedWithItsCardNumberMasked()
        {
            var rm = new RequestMessage { card = new Card { accountNumber = "4111111111111111", expirationMonth = "12" } };

            string logged = ScrubbingSerializer.SerializeToXml(rm, ObjectLogMode.OneLine);

            Assert.DoesNotContain("4111111111111111", logged);
            Assert.Contains("accountNumber>****************</", logged);
            Assert.Contains("expirationMonth>12</", logged);
        }

        [Fact]
        public void AnAttributeRuleMasksOnlyThatAttribute()
        {
            var policy = new ScrubPolicy();
            policy.AddAttribute("card", "holder");

            string logged = WriteLogEntry(policy);

            Assert.Contains("holder=\"********\"", logged);
            Assert.Contains("<accountNumber>4111111111111111</accountNumber>", logged);
        }

        [Fact]
        public void AnErrorLoggedByLevelUnderAnInfoThresholdIsWritten()
        {
            var seen = new List<string>();
            using (var logger = new Logger(false) { LogThreshold = MsrLogLevel.Information })
            {
                logger.AddSink((ev, l) => { lock (seen) seen.Add(ev.message); });
                logger.LogMessage(MsrLogLevel.Error, "reader lost");
                SpinWait.SpinUntil(() => { lock (seen) return seen.Count > 0; }, 5000);
            }
            Assert.Contains("reader lost", Assert.Single(seen));
        }
    }
}
