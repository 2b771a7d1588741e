// Stands in for the application of an RBA payment terminal: answers the RBA driver's messages for
// initialisation (00., 01., 11., 28., 29., 07., 08., 60., 61., 22.), a sale (10., 14., 13., 04.,
// 33.01 status, 20. signature) and card reads (23., 87.), each reply built from the request and
// the terminal's state, and drives the sale: once the amount is known it presents the next card
// from its input (first in a "19." Spin-the-BIN request when that mode is on) in a "50."
// authorisation request, takes the host's "50." answer, captures a signature when its cards.dat
// entry asks for one, and ends the transaction with "10.x". Outside a sale it answers prompts from
// the next input line (21./27. keyed entry, 24. forms, 25. terms), keeps 62. files by name, finds
// them for 63. and reads them out for 65., signs for a 20. and reboots on 97. Other messages are
// ACKed and logged.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
    internal sealed class Terminal
    {
        private const char FS = '\x1c';
        private const char GS = '\x1d';

        // The 46 characters in front of the serial number in a 50. request: acquirer (8), merchant (12),
        // store (4), lane (4), merchant category (4), currency (3), postal code (5), time zone (3).
        public string AcquirerId = "00000001";
        public string MerchantId = "000000000001";
        public string StoreId = "0001";
        public string LaneId = "0001";
        public string Category = "5999";
        public string Currency = "840";
        public string PostalCode = "00000";
        public string TimeZone = "000";

        private readonly TerminalState _s;
        private readonly CardSource _cards;
        private readonly Action<string> _log;
        private BlockingCollection<string> _inbox = new BlockingCollection<string>();
        private RbaLink _link;
        private Card _heldCard;

        // The forms this terminal holds that have no button (line display, messages, file transfer
        // progress): the customer has nothing to press on them, so they take no input and get no reply.
        private static readonly HashSet<string> DisplayForms = new HashSet<string> { "LNDISP.K3Z", "MSG.K3Z", "MSGTHICK.K3Z", "FILEOSD.K3Z" };
        private volatile bool _signing;
        private readonly BlockingCollection<string> _stbReplies = new BlockingCollection<string>();
        private int _stbCounter;
        private string _fileName;
        private List<byte> _file = new List<byte>();

        public Terminal(TerminalState state, CardSource cards, Action<string> log)
        {
            _s = state;
            _cards = cards;
            _log = log;
            SettleMs = 300;
        }

        /// <summary>Quiet time on the link before the customer acts (card, signature, end).</summary>
        public int SettleMs { get; set; }

        /// <summary>Serves one connection until it ends.</summary>
        public void Run(RbaLink link)
        {
            _link = link;
            _inbox = new BlockingCollection<string>();
            var worker = new Thread(() =>
            {
                foreach (string m in _inbox.GetConsumingEnumerable())
                {
                    try { Handle(m); }
                    catch (Exception ex) { _log("Error handling " + RbaLink.Printable(m) + ": " + ex); }
                }
            });
            worker.IsBackground = true;
            worker.Name = "terminal";
            worker.Start();
            link.Run(m => _inbox.Add(m));
            _inbox.CompleteAdding();
            worker.Join();
        }

        private void Reply(string message)
        {
            _link.Send(message);
        }

        private void Handle(string m)
        {
            string id = m.Length >= 3 && m[2] == '.' ? m.Substring(0, 3) : m;
            string value;
            switch (id)
            {
                case "00.":
                    lock (_s) { _s.Online = false; _s.InTransaction = false; }
                    break;
                case "01.":
                    lock (_s) _s.Online = true;
                    Reply(m);
                    break;
                case "04.":
                    SetPaymentType(m);
                    break;
                case "07.":
                    lock (_s) value = _s.UnitData();
                    Reply("07." + value);
                    break;
                case "08.":
                    lock (_s)
                    {
                        value = _s.Health();
                        if (m == "08.1")
                            _s.SwipeCount = _s.SignatureCount = 0;
                    }
                    Reply("08." + value);
                    break;
                case "10.":
                    HardReset(m);
                    break;
                case "11.":
                    Reply("11." + Status());
                    break;
                case "13.":
                    SetAmount(m);
                    break;
                case "14.":
                    lock (_s) _s.TransactionType = m.Substring(3);
                    break;
                case "19.":
                    _stbReplies.Add(m);
                    break;
                case "20.":
                    _signing = true;
                    ThreadPool.QueueUserWorkItem(_ => Signature(false));
                    break;
                case "21.":
                case "27.":
                case "24.":
                case "25.":
                    ThreadPool.QueueUserWorkItem(_ => Prompt(id, m));
                    break;
                case "22.":
                    Reply("22." + _s.AppName + FS + _s.RbaVersion);
                    break;
                case "23.":
                case "87.":
                    ThreadPool.QueueUserWorkItem(_ => CardRead(id));
                    break;
                case "28.":
                    SetVariable(m);
                    break;
                case "29.":
                    // The request's header and variable id come back, then GS and the value.
                    if (m.Length >= 11)
                    {
                        lock (_s) value = _s.GetVariable(m.Substring(5, 6));
                        Reply(m.Substring(0, 11) + GS + value);
                    }
                    break;
                case "":
                case "33.":
                    // The driver asks for the EMV status with 33.01 (and with an empty message, after
                    // which it also waits for a 33.01 reply); status bit [2] is 'I' only with a chip
                    // card in the slot, and this terminal takes no chip cards.
                    if (m.Length == 0 || m.StartsWith("33.01"))
                        Reply("33.01.0000" + FS + "00N" + new string('0', 21));
                    else
                        _log("(chip message not handled)");
                    break;
                case "50.":
                    HostAnswer(m);
                    break;
                case "60.":
                    Reply("60." + WriteConfig(m.Substring(3)));
                    break;
                case "62.":
                    Reply(FileSegment(m));
                    break;
                case "63.":
                    lock (_s) value = _s.FindFile(m.Substring(3));
                    Reply("63." + value);
                    break;
                case "65.":
                    lock (_s) value = _s.GetFile(m.Substring(3));
                    Reply("65." + value);
                    break;
                case "97.":
                    lock (_s) _s.RebootCount++;
                    _log("Rebooting");
                    _link.Close();
                    break;
                case "61.":
                    Reply("61." + ReadConfig(m.Substring(3)));
                    break;
                default:
                    _log("(no reply)");
                    break;
            }
        }

        private string Status()
        {
            lock (_s)
            {
                if (!_s.Online)
                    return "15Offline";
                return _s.InTransaction ? "00Transaction" : "99Idle";
            }
        }

        private void HardReset(string m)
        {
            bool answer;
            lock (_s)
            {
                _s.ResetTransaction();
                answer = _s.GetConfig("7", "9") == "1";
            }
            if (answer)
                Reply(m);
        }

        private void SetAmount(string m)
        {
            int txId = 0;
            lock (_s)
            {
                int cents;
                if (int.TryParse(m.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out cents))
                    _s.AmountCents = cents;
                if (_s.InTransaction && !_s.CardRequested)
                {
                    _s.CardRequested = true;
                    txId = _s.TransactionId;
                }
            }
            if (txId != 0)
                ThreadPool.QueueUserWorkItem(_ => PresentCard(txId));
        }

        /// <summary>04.[forced][type][cents]: answered 04.[forced][type][cash back in cents].</summary>
        private void SetPaymentType(string m)
        {
            int cashback;
            lock (_s)
            {
                if (m.Length >= 5)
                {
                    _s.ForcedPaymentType = m[4];
                    if (_s.Card != null && m[4] != '9')
                        _s.Variables[TerminalState.VarPaymentType] = m[4].ToString();
                }
                int cents;
                if (m.Length > 5 && int.TryParse(m.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out cents))
                    _s.AmountCents = cents;
                cashback = _s.Card != null ? _s.Card.CashbackCents : 0;
            }
            Reply(m.Substring(0, Math.Min(5, m.Length)) + cashback.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>28.[1|9]0[id6][value]: stored; '1' asks for a 28.2 reply.</summary>
        private void SetVariable(string m)
        {
            if (m.Length < 11)
                return;
            string varId = m.Substring(5, 6);
            lock (_s) _s.Variables[varId] = m.Substring(11);
            if (m[3] == '1')
                Reply("28.2" + m.Substring(4, 7));
        }

        /// <summary>group GS index GS value entries, FS between them; status 2 = written, 5 = bad format.</summary>
        private string WriteConfig(string body)
        {
            lock (_s)
            {
                foreach (string entry in body.Split(new[] { FS }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] p = entry.Split(GS);
                    int n;
                    if (p.Length < 3 || !int.TryParse(p[0], out n) || !int.TryParse(p[1], out n))
                        return "5";
                    _s.SetConfig(p[0], p[1], p[2]);
                }
            }
            return "2";
        }

        /// <summary>group GS index entries, FS between them; answered 2 then group GS index GS value for each.</summary>
        private string ReadConfig(string body)
        {
            var sb = new StringBuilder("2");
            lock (_s)
            {
                string[] entries = body.Split(FS);
                for (int i = 0; i < entries.Length; i++)
                {
                    string[] p = entries[i].Split(GS);
                    int n;
                    if (p.Length < 2 || !int.TryParse(p[0], out n) || !int.TryParse(p[1], out n))
                        return "5";
                    if (i > 0)
                        sb.Append(FS);
                    sb.Append(p[0]).Append(GS).Append(p[1]).Append(GS).Append(_s.GetConfig(p[0], p[1]));
                }
            }
            return sb.ToString();
        }

        /// <summary>Waits until the driver has gone quiet, as a customer acts after the screen settles.</summary>
        private void WaitIdle()
        {
            while ((DateTime.UtcNow - _link.LastReceived).TotalMilliseconds < SettleMs || _inbox.Count > 0)
                Thread.Sleep(50);
        }

        private bool IsCurrent(int txId)
        {
            return _s.InTransaction && _s.TransactionId == txId;
        }

        private void PresentCard(int txId)
        {
            Card card = Interlocked.Exchange(ref _heldCard, null) ?? _cards.Next();
            if (card == null)
            {
                _log("No card in the input for this sale");
                return;
            }
            WaitIdle();
            lock (_s)
            {
                if (!IsCurrent(txId))
                {
                    _log("Transaction ended before the card came; card kept for the next sale");
                    _heldCard = card;
                    return;
                }
                if (card.Cancel)
                    _s.InTransaction = false;
                else
                    _s.TakeCard(card);
            }
            if (card.Cancel)
            {
                _log("Customer pressed cancel");
                Reply("10.1");
                return;
            }
            _log("Card presented: " + (card.Keyed ? "keyed" : card.Tap ? "tapped" : "swiped") + " PAN ending " +
                 (card.Pan != null && card.Pan.Length >= 4 ? card.Pan.Substring(card.Pan.Length - 4) : "?"));
            bool spinTheBin;
            lock (_s) spinTheBin = _s.GetConfig("5", "2") != "0" && _s.GetConfig("5", "2") != "";
            if (spinTheBin && !SpinTheBin(card, txId))
                return;
            SendAuthorisationRequest();
        }

        /// <summary>
        /// Spin-the-BIN: 19. + entry mode + track 1 and track 2 read flags ('1' read, '0' not) + '0' +
        /// counter (4) + account number, FS track 1 FS track 2 FS service code; the host answers 19. +
        /// payment type + the counter and account number. A payment type of '0' refuses the card; '9'
        /// leaves the type the terminal chose.
        /// </summary>
        private bool SpinTheBin(Card card, int txId)
        {
            string message, counter;
            lock (_s)
            {
                _stbCounter = _stbCounter % 9999 + 1;
                counter = _stbCounter.ToString("D4", CultureInfo.InvariantCulture);
                char entry = EntryMode(card);
                string serviceCode = "";
                int sep = card.Track2 != null ? card.Track2.IndexOf('=') : -1;
                if (sep >= 0 && card.Track2.Length >= sep + 8)
                    serviceCode = card.Track2.Substring(sep + 5, 3);
                message = "19." + entry + (card.Track1 != null ? '1' : '0') + (card.Track2 != null ? '1' : '0') + '0' + counter + card.Pan
                          + FS + (card.Track1 ?? "") + FS + (card.Track2 ?? "") + FS + serviceCode;
            }
            string reply;
            while (_stbReplies.TryTake(out reply)) { }
            Reply(message);
            if (!_stbReplies.TryTake(out reply, 60000))
            {
                _log("No answer to the Spin-the-BIN request");
                return false;
            }
            lock (_s)
            {
                if (!IsCurrent(txId))
                    return false;
                if (reply.Length < 4 || reply[3] == '0' || reply.Substring(4) != counter + card.Pan)
                {
                    _log("Card refused: " + RbaLink.Printable(reply));
                    return false;
                }
                if (reply[3] != '9')
                    _s.Variables[TerminalState.VarPaymentType] = reply[3].ToString();
            }
            _log("Spin-the-BIN answered with payment type " + reply[3]);
            return true;
        }

        private static char EntryMode(Card card)
        {
            char entry = card.Keyed ? 'T' : card.Track2 != null ? 'D' : 'H';
            return card.Tap && !card.Keyed ? char.ToLowerInvariant(entry) : entry;
        }

        /// <summary>
        /// A card read outside a sale: 23.0 or 87.0, then M (swiped), C (tapped) or H (keyed) and the
        /// track data (23.: track 1 FS track 2; 87.: track 2 alone); 23.2 / 87.2 when cancelled.
        /// </summary>
        private void CardRead(string id)
        {
            Card card = Interlocked.Exchange(ref _heldCard, null) ?? _cards.Next();
            if (card == null)
            {
                _log("No card in the input for this card read");
                return;
            }
            WaitIdle();
            if (card.Cancel)
            {
                Reply(id + "2");
                return;
            }
            lock (_s)
                _s.TakeCard(card);
            char mode = card.Keyed ? 'H' : card.Tap ? 'C' : 'M';
            Reply(id + "0" + mode + (id == "87." ? card.Track2 ?? "" : (card.Track1 ?? "") + FS + (card.Track2 ?? "")));
        }

        /// <summary>
        /// 50. + 46 characters of merchant data + serial (8) + '0' + transaction number (4) + '@' +
        /// entry mode + track data, FS, PIN field (7 characters the driver skips, PIN block (16), KSN
        /// (20); empty without a PIN), FS, amount in cents (sale plus cash back).
        /// </summary>
        private void SendAuthorisationRequest()
        {
            string message;
            lock (_s)
            {
                Card card = _s.Card;
                _s.AuthNumber = _s.AuthNumber % 9999 + 1;
                _s.PendingAuthNumber = _s.AuthNumber.ToString("D4", CultureInfo.InvariantCulture);
                char entry = EntryMode(card);
                string track = entry == 'H' || entry == 'h' ? card.Track1 : card.Track2;
                string pinBlock = _s.EncryptPin(card);
                string pinField = pinBlock == null ? "" : card.Pin.Length.ToString("D2", CultureInfo.InvariantCulture) + "00000" + pinBlock + _s.CurrentKsn;
                string header = "50." + AcquirerId + MerchantId + StoreId + LaneId + Category + Currency + PostalCode + TimeZone;
                if (header.Length != 46)
                    throw new InvalidOperationException("merchant data must come to 46 characters with the 50. header");
                message = header + _s.Serial.PadRight(8).Substring(0, 8) + "0" + _s.PendingAuthNumber + "@" + entry + track
                          + FS + pinField + FS + (_s.AmountCents + card.CashbackCents).ToString(CultureInfo.InvariantCulture);
            }
            Reply(message);
        }

        /// <summary>50. + serial (8) + '0' + transaction number (4) + AP/NP/ER + approval code (6) + yyMMdd + text FS.</summary>
        private void HostAnswer(string m)
        {
            if (m.Length < 30)
            {
                _log("Host answer too short");
                return;
            }
            string serial = m.Substring(3, 8), number = m.Substring(12, 4), status = m.Substring(16, 2);
            string approval = m.Substring(18, 6).Trim(), text = m.Substring(30).TrimEnd(FS);
            int txId;
            lock (_s)
            {
                if (number != _s.PendingAuthNumber || serial != _s.Serial.PadRight(8).Substring(0, 8))
                {
                    _log("Host answer for " + serial + "/" + number + " does not match the request " + _s.PendingAuthNumber);
                    return;
                }
                _s.PendingAuthNumber = null;
                txId = _s.TransactionId;
            }
            switch (status)
            {
                case "AP":
                    _log("Approved, code " + approval + " " + text);
                    bool sign;
                    lock (_s) sign = _s.SignatureAfterAuthorisation();
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        if (sign)
                            Signature(true);
                        EndTransaction(txId);
                    });
                    break;
                case "NP":
                    _log("Invalid PIN, the customer tries again: " + text);
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        WaitIdle();
                        lock (_s)
                            if (!IsCurrent(txId))
                                return;
                        SendAuthorisationRequest();
                    });
                    break;
                default:
                    _log("Declined (" + status + ") " + text);
                    ThreadPool.QueueUserWorkItem(_ => EndTransaction(txId));
                    break;
            }
        }

        /// <summary>The customer signs; answered 20.0 with the signature in the variables 000700...</summary>
        private void Signature(bool afterAuthorisation)
        {
            _signing = true;
            WaitIdle();
            lock (_s)
                _s.CaptureSignature(_s.Card != null ? _s.Card.Holder : _s.Serial);
            _log(afterAuthorisation ? "Signature captured after authorisation" : "Signature captured");
            Reply("20.0");
            _signing = false;
            // Outside a sale the terminal then resets (post-transaction behaviour 0, unless the state is
            // saved on 20.x) once the result form has stayed up for its seconds.
            bool reset;
            int seconds;
            lock (_s)
            {
                reset = !_s.InTransaction && _s.GetConfig("7", "23") == "0" && _s.GetConfig("9", "6") != "1";
                int.TryParse(_s.GetConfig("7", "22"), out seconds);
            }
            if (reset)
            {
                Thread.Sleep(Math.Max(0, seconds) * 1000);
                WaitIdle();
                Reply("10.0");
            }
        }

        /// <summary>
        /// 62. + segment type (1 first, 2 next, 0 last, 3 only) + '8' + number (2) + "0000" + unpack + fast
        /// flag, the first also the file name and FS, then the data (255 escapes the next byte: 255, or the
        /// byte + 32). Each segment is answered 62.0; the last with the file's size, and the file is kept.
        /// </summary>
        private string FileSegment(string m)
        {
            if (m.Length < 13 || "1203".IndexOf(m[3]) < 0)
                return "62.1";
            string data = m.Substring(13);
            if (m[3] == '1' || m[3] == '3')
            {
                int fs = data.IndexOf(FS);
                _fileName = fs < 0 ? "" : data.Substring(0, fs);
                _file = new List<byte>();
                data = data.Substring(fs + 1);
            }
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == '\xff' && i + 1 < data.Length)
                    _file.Add(data[++i] == '\xff' ? (byte)255 : (byte)(data[i] - 32));
                else
                    _file.Add((byte)data[i]);
            }
            if (m[3] != '0' && m[3] != '3')
                return "62.0";
            lock (_s) _s.Files[TerminalState.FileName(_fileName)] = _file.ToArray();
            _log("File " + _fileName + " written (" + _file.Count + " bytes)");
            return "62.0" + _file.Count.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The customer answers a prompt with the next input line: 21./27. keyed entry (21.0 + the keys,
        /// 21.1 cancelled), 24. form (24.0 + the button id, ESC when cancelled, CR with no button; on the
        /// DCC form F takes the foreign currency, L the local one) and 25. terms (25.0@ accepted, signed
        /// first on 25.1; 25.0B declined).
        /// </summary>
        private void Prompt(string id, string m)
        {
            // The currency conversion form shows the driver's variables: home currency, foreign
            // currency, rate, margin and foreign amount.
            if (m.StartsWith("24.DCC_", StringComparison.Ordinal))
                lock (_s)
                    _log(string.Format(CultureInfo.InvariantCulture, "DCC offer: {0} {1:0.00} or {2} {3} (rate {4}, margin {5}%)",
                        _s.GetVariable("000001"), _s.AmountCents / 100m, _s.GetVariable("000002"), _s.GetVariable("000005"),
                        _s.GetVariable("000003"), _s.GetVariable("000004")));
            if (id == "24." && DisplayForms.Contains(m.Substring(3).Split(FS)[0]))
                return;
            Card answer = _cards.Next();
            if (answer == null)
            {
                _log("No input for the " + id + " prompt");
                return;
            }
            WaitIdle();
            switch (id)
            {
                case "24.":
                    Reply("24.0" + (answer.Cancel ? "\x1b" : answer.Button ?? "\r"));
                    break;
                case "25.":
                    if (answer.Cancel)
                    {
                        Reply("25.0B");
                        break;
                    }
                    if (m.Length > 3 && m[3] == '1')
                    {
                        lock (_s)
                            _s.CaptureSignature(_s.Serial);
                        _log("Terms signed");
                    }
                    Reply("25.0@");
                    break;
                default:
                    Reply(answer.Cancel ? id + "1" : id + "0" + (answer.Keys ?? ""));
                    break;
            }
        }

        /// <summary>The result form stays up for the configured seconds, then the terminal resets: 10.0.</summary>
        private void EndTransaction(int txId)
        {
            int seconds;
            lock (_s)
                int.TryParse(_s.GetConfig("7", "22"), out seconds);
            Thread.Sleep(Math.Max(0, seconds) * 1000);
            while (_signing)
                Thread.Sleep(50);
            WaitIdle();
            lock (_s)
            {
                if (!IsCurrent(txId))
                    return;
                _s.InTransaction = false;
            }
            Reply("10.0");
        }
    }
}
