// Stands in for the memory of an RBA payment terminal: its identity (unit data, health counters),
// its configuration parameters (group/index -> value, read by 61. and written by 60.), its variables
// (read by 29. and set by 28.), the files written to it (62., found by 63. and read by 65.), its PIN
// key with key serial number, and the transaction in progress.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RbaTerminal
{
    internal sealed class TerminalState
    {
        // Variable ids the driver reads or sets (six digits).
        public const string VarCashBack = "000305";
        public const string VarPaymentType = "000404";
        public const string VarTrack1 = "000406";
        public const string VarTrack2 = "000407";
        public const string VarEncryptionStatus = "000414";
        public const string Var23xEncryptionStatus = "000395";
        public const string Var23xServiceCode = "000394";
        public const string Var23xCardNumber = "000398";
        public const string VarSigBlockCount = "000712";
        public const string VarSmidStatus = "000810";
        private const int SigBlockLength = 200;

        public string Manufacturer = "STANDIN";
        public string Product = "RBATERM";
        public string Serial = "12345678";
        public string RbaVersion = "2300";
        public string AppName = "RBATERM";
        public bool Pen;
        public string OsVersion = "0100";
        public string SecurityModuleVersion = "0100";
        public string DigitizerVersion = "0100";
        public string EftlVersion = "0000";
        public string EftpVersion = "0000";
        public string TdaVersion = "0000";
        public int RamKb = 4096, FlashKb = 32768, RamFreeKb = 2048, RomFreeKb = 16384;
        public string AssemblyDate = "010126";
        public int BatteryLevel = 100;
        public bool Charging;

        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>();
        // Files written by 62., by name.
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // The file a 65. read goes through (its path as asked) and the block last sent.
        private string _readPath;
        private int _readBlock;
        private const int FileBlockSize = 2048;

        // PIN encryption key (TDES) and the key serial number that counts up with each PIN block.
        public byte[] PinKey = Hex("0123456789ABCDEFFEDCBA9876543210");
        public string KsnBase = "FFFF9876543210E";
        public int KsnCounter;

        // Health counters.
        public int SwipeCount;
        public int SignatureCount;
        public int RebootCount;

        // Link and transaction state.
        public bool Online;
        public bool InTransaction;
        public int TransactionId;
        public string TransactionType = "01";
        public int AmountCents;
        public char ForcedPaymentType;
        public bool CardRequested;
        public Card Card;
        public int AuthNumber;
        public string PendingAuthNumber;

        public TerminalState()
        {
            SetConfig("7", "2", "1");      // default language (1 = English)
            SetConfig("7", "9", "0");      // send 10. back on a hard reset
            SetConfig("7", "15", "0");     // alternate on-demand mode
            SetConfig("7", "22", "1");     // seconds the approved/declined form stays up
            SetConfig("7", "23", "0");     // post-transaction behaviour
            SetConfig("7", "44", "0");     // terminal country (0 = US)
            SetConfig("5", "2", "0");      // spin-the-BIN mode
            SetConfig("8", "1", "0");      // contactless mode
            SetConfig("9", "6", "0");      // save state on 20.x
            SetConfig("13", "14", "0");    // 23.x reply version
            SetConfig("19", "1", "0");     // EMV enabled
            SetConfig("19", "7", "0");     // Interac enabled
            SetConfig("91", "1", "0");     // encryption mode (0 = clear tracks)
            SetConfig("91", "15", "1");    // key id
            // cards.dat entries A..H: [0] enabled, [25] '1' = signature after authorisation.
            for (int i = 0; i < 8; i++)
            {
                char type = (char)('A' + i);
                char enabled = type == 'A' || type == 'B' ? '1' : '0';
                char signAfterAuth = type == 'B' ? '1' : '0';
                SetConfig("11", (i + 1).ToString(CultureInfo.InvariantCulture), enabled + new string('0', 24) + signAfterAuth);
            }
        }

        /// <summary>Group and index ids are numbers; "0007"/"00023" and "7"/"23" name the same parameter.</summary>
        private static string ConfigKey(string group, string index)
        {
            return int.Parse(group.Trim(), CultureInfo.InvariantCulture) + "_" + int.Parse(index.Trim(), CultureInfo.InvariantCulture);
        }

        public void SetConfig(string group, string index, string value)
        {
            _config[ConfigKey(group, index)] = value;
        }

        /// <summary>A parameter never written reads as empty.</summary>
        public string GetConfig(string group, string index)
        {
            string v;
            return _config.TryGetValue(ConfigKey(group, index), out v) ? v : "";
        }

        /// <summary>
        /// 07. unit data, FS between: maker, product, serial, RAM, flash, digitizer, security module,
        /// OS, RBA application version, EFTL, EFTP, battery level, charging, manufacturer serial.
        /// </summary>
        public string UnitData()
        {
            return string.Join("\x1c", Manufacturer, Product, Serial, Num(RamKb), Num(FlashKb), DigitizerVersion,
                SecurityModuleVersion, OsVersion, RbaVersion, EftlVersion, EftpVersion, Num(BatteryLevel), Charging ? "1" : "0", Serial);
        }

        /// <summary>
        /// 08. health statistics, FS between: swipes, track 1/2/3 failures, signatures, reboots, product,
        /// serial, OS, application version, security module, TDA, EFTL, EFTP, free RAM, free ROM, assembly
        /// date, (unused), pen status, application name, maker, digitizer.
        /// </summary>
        public string Health()
        {
            return string.Join("\x1c", Num(SwipeCount), "0", "0", "0", Num(SignatureCount), Num(RebootCount), Product, Serial,
                OsVersion, RbaVersion, SecurityModuleVersion, TdaVersion, EftlVersion, EftpVersion, Num(RamFreeKb), Num(RomFreeKb),
                AssemblyDate, "", Pen ? "OK" : "UNSUPPORTED_DEVICE", AppName, Manufacturer, DigitizerVersion);
        }

        /// <summary>
        /// 63. find file (path, then FS and a hash id when a hash is asked for): "0" + size, and with hash
        /// id 1 FS and the file's CRC-32 in hex; "1" when the terminal holds no file of that name.
        /// </summary>
        public string FindFile(string request)
        {
            string[] f = request.Split('\x1c');
            byte[] file;
            if (!Files.TryGetValue(FileName(f[0]), out file))
                return "1";
            return "0" + Num(file.Length) + (f.Length > 1 && f[1] == "1" ? "\x1c" + Crc32(file).ToString("X8") : "");
        }

        /// <summary>
        /// 65. get file: record type (1 from the start, 0 the next block), format (0 plain text, 1 base64),
        /// path. Answered "0" + number of blocks, FS block number, FS the file's CRC-32 in hex, FS format,
        /// FS the block (up to FileBlockSize bytes of the file); "1" when the terminal holds no file of
        /// that name (or no read of it is under way), "2" when plain text is asked of a file that is not text.
        /// </summary>
        public string GetFile(string request)
        {
            byte[] file;
            string path = request.Length < 3 ? "" : request.Substring(2);
            if (!Files.TryGetValue(FileName(path), out file) || request[0] != '1' && path != _readPath)
                return "1";
            _readBlock = request[0] == '1' ? 1 : _readBlock + 1;
            _readPath = path;
            int blocks = Math.Max(1, (file.Length + FileBlockSize - 1) / FileBlockSize), start = (_readBlock - 1) * FileBlockSize;
            if (_readBlock > blocks)
                return "1";
            bool base64 = request[1] == '1';
            if (!base64 && Array.Exists(file, b => b < 32 && b != '\t' && b != '\r' && b != '\n'))
                return "2";
            int length = Math.Min(FileBlockSize, file.Length - start);
            return "0" + Num(blocks) + "\x1c" + Num(_readBlock) + "\x1c" + Crc32(file).ToString("X8") + "\x1c" + (base64 ? "1" : "0") + "\x1c" +
                   (base64 ? Convert.ToBase64String(file, start, length) : RbaLink.Encoding.GetString(file, start, length));
        }

        /// <summary>A file's name without its folder: "/HOST/WELCOME.TXT" is WELCOME.TXT.</summary>
        public static string FileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static string Num(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        public string CurrentKsn
        {
            get { return KsnBase + KsnCounter.ToString("X5", CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// A variable's value: what was set by 28., or what the terminal derives (payment type, tracks,
        /// cash back, encryption status, key status, signature); empty for one it doesn't hold.
        /// </summary>
        public string GetVariable(string id)
        {
            switch (id)
            {
                case VarEncryptionStatus:
                case Var23xEncryptionStatus:
                    return GetConfig("91", "1");
                case VarSmidStatus:
                    return "KSN_0=" + CurrentKsn;
            }
            string v;
            return Variables.TryGetValue(id, out v) ? v : "";
        }

        /// <summary>Clears what a transaction leaves behind (hard reset).</summary>
        public void ResetTransaction()
        {
            InTransaction = true;
            TransactionId++;
            TransactionType = "01";
            AmountCents = 0;
            ForcedPaymentType = '\0';
            CardRequested = false;
            Card = null;
            PendingAuthNumber = null;
        }

        /// <summary>Puts a presented card into the variables the driver reads after the 50. request or a card read.</summary>
        public void TakeCard(Card card)
        {
            Card = card;
            SwipeCount++;
            Variables[VarTrack1] = card.Track1 ?? "";
            Variables[VarTrack2] = card.Track2 ?? "";
            Variables[Var23xCardNumber] = card.Pan ?? "";
            int sep = card.Track2 != null ? card.Track2.IndexOf('=') : -1;
            Variables[Var23xServiceCode] = sep >= 0 && card.Track2.Length >= sep + 8 ? card.Track2.Substring(sep + 5, 3) : "";
            Variables[VarCashBack] = card.CashbackCents.ToString(CultureInfo.InvariantCulture);
            char type = ForcedPaymentType != '\0' && ForcedPaymentType != '9' ? ForcedPaymentType : (card.Pin != null ? 'A' : 'B');
            Variables[VarPaymentType] = type.ToString();
        }

        /// <summary>The payment type's cards.dat entry asks for a signature after authorisation.</summary>
        public bool SignatureAfterAuthorisation()
        {
            string type = GetVariable(VarPaymentType);
            if (!Pen || type.Length == 0 || type[0] < 'A' || type[0] > 'H')
                return false;
            string entry = GetConfig("11", (type[0] - 'A' + 1).ToString(CultureInfo.InvariantCulture));
            return entry.Length > 25 && entry[25] == '1';
        }

        /// <summary>
        /// ISO 9564 format 0 PIN block for the card's PIN and PAN, encrypted with the PIN key; the KSN
        /// counts up first. Null when the card has no PIN.
        /// </summary>
        public string EncryptPin(Card card)
        {
            if (card.Pin == null || card.Pan == null)
                return null;
            KsnCounter++;
            string pinField = ("0" + card.Pin.Length.ToString("X") + card.Pin).PadRight(16, 'F');
            string pan12 = card.Pan.Substring(0, card.Pan.Length - 1);
            pan12 = pan12.Substring(Math.Max(0, pan12.Length - 12)).PadLeft(12, '0');
            byte[] a = Hex(pinField), b = Hex("0000" + pan12);
            for (int i = 0; i < 8; i++)
                a[i] ^= b[i];
            using (var des = TripleDES.Create())
            {
                des.Key = PinKey;
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                return ToHex(des.CreateEncryptor().TransformFinalBlock(a, 0, 8));
            }
        }

        /// <summary>
        /// Captures a signature: one stroke drawn from the cardholder's name, stored as hex of
        /// big-endian 16-bit x,y pairs (FFFF,FFFF lifts the pen) in 200-character blocks in
        /// variables 000700.. with the block count in 000712.
        /// </summary>
        public void CaptureSignature(string holder)
        {
            var sb = new StringBuilder();
            int x = 10;
            foreach (char c in holder)
            {
                sb.Append(((ushort)x).ToString("X4")).Append(((ushort)(20 + (c % 40))).ToString("X4"));
                x += 12;
            }
            sb.Append("FFFFFFFF");
            string hex = sb.ToString();
            int blocks = Math.Min(10, (hex.Length + SigBlockLength - 1) / SigBlockLength);
            for (int i = 0; i < 10; i++)
            {
                int start = i * SigBlockLength;
                Variables["00070" + i] = i < blocks ? hex.Substring(start, Math.Min(SigBlockLength, hex.Length - start)) : "";
            }
            Variables[VarSigBlockCount] = blocks.ToString(CultureInfo.InvariantCulture);
            SignatureCount++;
        }

        public static byte[] Hex(string s)
        {
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(s.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }

        private static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("X2"));
            return sb.ToString();
        }
    }
}
