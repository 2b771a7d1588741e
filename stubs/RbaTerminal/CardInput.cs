// Stands in for the customer at an RBA payment terminal: the cards presented, one line a sale, read
// from a file or stdin. A line holds track data (%track1? and/or ;track2?, or a bare PAN=YYMM...) or
// a keyed PAN and expiry (YYMM), and may add pin=NNNN, cashback=<cents>, tap (contactless instead of
// a swipe); the word cancel alone means the customer presses cancel. At a prompt the next line is the
// customer's answer instead: keys=<text> typed on the keypad, button=<id> pressed on a form, accept
// on a terms screen (cancel declines). Empty lines and # comments are skipped.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace RbaTerminal
{
    internal sealed class Card
    {
        public string Track1;
        public string Track2;
        public string Pan;
        public string Expiry;
        public string Pin;
        public int CashbackCents;
        public bool Tap;
        public bool Keyed;
        public bool Cancel;
        public string Keys;
        public string Button;
        public bool Accept;

        private static readonly Regex Track1Re = new Regex(@"%([^?]*)\?");
        private static readonly Regex Track2Re = new Regex(@";([^?]*)\?|\b(\d{12,19}[=D]\d*)");

        /// <summary>Reads one input line; null for a line with no card on it.</summary>
        public static Card Parse(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return null;
            var card = new Card();
            Match m = Track1Re.Match(line);
            if (m.Success)
            {
                card.Track1 = m.Groups[1].Value;
                line = line.Remove(m.Index, m.Length);
            }
            m = Track2Re.Match(line);
            if (m.Success)
            {
                card.Track2 = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                line = line.Remove(m.Index, m.Length);
            }
            foreach (string token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = token.ToLowerInvariant();
                if (t == "tap") card.Tap = true;
                else if (t == "cancel") card.Cancel = true;
                else if (t == "accept") card.Accept = true;
                else if (t.StartsWith("keys=")) card.Keys = token.Substring(5);
                else if (t.StartsWith("button=")) card.Button = token.Substring(7);
                else if (t.StartsWith("pin=")) card.Pin = token.Substring(4);
                else if (t.StartsWith("cashback=")) card.CashbackCents = int.Parse(token.Substring(9));
                else if (Regex.IsMatch(token, @"^\d{12,19}$")) card.Pan = token;
                else if (Regex.IsMatch(token, @"^\d{4}$")) card.Expiry = token;
                else throw new FormatException("card input: unknown word '" + token + "'");
            }
            if (card.Cancel || card.Accept || card.Keys != null || card.Button != null)
                return card;
            if (card.Track1 == null && card.Track2 == null)
            {
                if (card.Pan == null || card.Expiry == null)
                    throw new FormatException("card input: no track data and no PAN with expiry (YYMM)");
                card.Keyed = true;
                card.Track2 = card.Pan + "=" + card.Expiry;
            }
            if (card.Pan == null)
            {
                m = Regex.Match(card.Track2 ?? "", @"^(\d{12,19})[=D](\d{4})?");
                if (!m.Success)
                    m = Regex.Match(card.Track1 ?? "", @"^B?(\d{12,19})\^[^^]*\^(\d{4})?");
                if (m.Success)
                {
                    card.Pan = m.Groups[1].Value;
                    if (card.Expiry == null && m.Groups[2].Success)
                        card.Expiry = m.Groups[2].Value;
                }
            }
            return card;
        }

        /// <summary>The cardholder name from track 1, else the PAN's last four digits.</summary>
        public string Holder
        {
            get
            {
                Match m = Regex.Match(Track1 ?? "", @"\^([^^]+)\^");
                if (m.Success)
                    return m.Groups[1].Value.Trim();
                return Pan != null && Pan.Length >= 4 ? Pan.Substring(Pan.Length - 4) : "X";
            }
        }
    }

    /// <summary>Reads card lines in the background and hands them out one a sale.</summary>
    internal sealed class CardSource
    {
        private readonly BlockingCollection<Card> _cards = new BlockingCollection<Card>();

        public CardSource(TextReader input, Action<string> log)
        {
            var t = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    try
                    {
                        Card c = Card.Parse(line);
                        if (c != null)
                            _cards.Add(c);
                    }
                    catch (FormatException ex) { log(ex.Message); }
                }
                _cards.CompleteAdding();
            });
            t.IsBackground = true;
            t.Name = "card input";
            t.Start();
        }

        /// <summary>The next card, waiting for one; null when the input has ended.</summary>
        public Card Next()
        {
            Card c;
            return _cards.TryTake(out c, Timeout.Infinite) ? c : null;
        }
    }
}
