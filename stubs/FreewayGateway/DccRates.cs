// Part of the Freeway gateway stand-in: the dynamic currency conversion service (dccService). It
// quotes from a rate table given as a file, one line a BIN prefix:
//   <bin prefix> <currency number> <currency alpha> <scale> <rate> <margin %>    e.g. 457173 978 EUR 2 0.9134 3.5
// A card whose BIN begins with a prefix of the table is eligible: the quoted rate is the table's
// rate raised by the margin, the foreign amount the request's amount at that rate, rounded to the
// currency's scale. Another card gets reason 702 (not supported). An authorisation that carries
// the cardholder's acceptance (dcc enabled Y) gets the same quote back in its dccReply. The
// table's BIN prefixes are also served as the lane's DCC BIN range list (binRangeURL).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Freeway.Clients.SoapWebReference;

namespace FreewayGateway
{
    public class DccRates
    {
        public const string ReasonNotSupported = "702";

        private class Rate
        {
            public string Bin, Currency, Alpha;
            public int Scale;
            public decimal Value, Margin;
        }

        private readonly List<Rate> _rates = new List<Rate>();

        public static DccRates Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static DccRates Parse(string text)
        {
            var table = new DccRates();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length != 6)
                    throw new FormatException("rate table: six fields a line expected: " + line);
                table._rates.Add(new Rate
                {
                    Bin = p[0], Currency = p[1], Alpha = p[2],
                    Scale = int.Parse(p[3], CultureInfo.InvariantCulture),
                    Value = decimal.Parse(p[4], CultureInfo.InvariantCulture),
                    Margin = decimal.Parse(p[5], CultureInfo.InvariantCulture),
                });
            }
            return table;
        }

        /// <summary>The BIN prefixes of the table, one a line, as the lane's BIN range file takes them.</summary>
        public string BinRanges()
        {
            return string.Join("\n", _rates.ConvertAll(r => r.Bin));
        }

        /// <summary>The quote for a card's BIN and an amount in the home currency; null when not eligible.</summary>
        public DccReply Quote(string bin, string amount)
        {
            Rate r = _rates.Find(x => bin != null && bin.StartsWith(x.Bin, StringComparison.Ordinal));
            if (r == null || !decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal home) || home <= 0m)
                return null;
            decimal rate = Math.Round(r.Value * (1m + r.Margin / 100m), 6);
            return new DccReply
            {
                reasonCode = Authorizer.ReasonSuccess,
                supported = "Y",
                foreignCurrency = r.Currency,
                foreignCurrencyAlpha = r.Alpha,
                foreignCurrencyScale = r.Scale.ToString(CultureInfo.InvariantCulture),
                foreignAmount = Math.Round(home * rate, r.Scale, MidpointRounding.AwayFromZero).ToString("F" + r.Scale, CultureInfo.InvariantCulture),
                rate = rate.ToString("0.######", CultureInfo.InvariantCulture),
                margin = r.Margin.ToString("0.##", CultureInfo.InvariantCulture),
                rateTimestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            };
        }

        /// <summary>Answers a dccService request from its BIN and amount.</summary>
        public static ReplyMessage Answer(DccRates table, ReplyMessage reply, RequestMessage rm)
        {
            DccReply quote = table?.Quote(rm.dccService.bin, rm.dccService.amount);
            reply.dccReply = quote ?? new DccReply { reasonCode = ReasonNotSupported, supported = "N" };
            reply.decision = quote != null ? Authorizer.Accept : Authorizer.Reject;
            reply.reasonCode = reply.dccReply.reasonCode;
            return reply;
        }
    }
}
