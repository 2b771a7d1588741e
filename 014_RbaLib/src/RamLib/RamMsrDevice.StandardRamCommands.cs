/*
 * Builds the command objects for a PIN pad's RAM protocol and decodes several of its replies.
 * Static factory methods check their inputs (path length, total size), pack the fields into byte
 * arrays and wrap them in command classes. Those classes pass fixed class, function and parameter
 * bytes to RamCommand or to a DFS command base. Nested response classes take an IRamResponse and
 * return an object with Success false when the response is null or unsuccessful. Otherwise they
 * read fields at fixed offsets, or walk variable-length fields with a moving index. Multi-byte
 * numbers are packed in different byte orders per command, so each layout is spelled out where it
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using MsrLib;
using RamLib;
using RbaLib.Ram;

namespace RamLib
{
    partial class RamMsrDevice : MsrDeviceDriverBase, IRamDeviceFileManager, IRamConfigurationManager
    {

        public static partial class StandardRamCommands {
            /// <summary>
            /// Encodes the string one char at a time and stops before the first char whose bytes
            /// would push the total past maxBytes, so a multi-byte char is never cut in half.
            /// Example: with maxBytes 16 and one byte per char, a 20-char line returns its first 16
            /// bytes; if 15 bytes are already held and the next char needs two, only those 15 are
            /// returned. An empty line yields an empty array.
            /// </summary>
            private static byte[] TrimStringToMaxBytes(string line, int maxBytes, Encoding encoding)
            {
                List<byte> lineBytes = new List<byte>(16);
                foreach (char c in line)
                {
                    byte[] charBytes = encoding.GetBytes(new char[] { c });
                    // The check comes before adding, so the result never exceeds maxBytes. The
                    // method returns at the first char that doesn't fit, even if a later, shorter
                    // char would still fit.
                    if (lineBytes.Count + charBytes.Length > maxBytes)
                    {
                        return lineBytes.ToArray();
                    }
                    else
                    {
                        lineBytes.AddRange(charBytes);
                    }
                }
                return lineBytes.ToArray();
            }

            /// <summary>
            /// Read Keypress with the lines specified from the array. Waits for the given timeout for a
            /// response, which may be terminated by the PIN Pad using the "Any Key", or the like. Every line
            /// longer than 16 bytes, when encoded to an emvl1 string, will be trimmed to 16 bytes.
            /// </summary>

            public static IRamCommand ReadKeypress(string[] lines, ushort? timeout)
            {
                // A null timeout becomes ushort.MaxValue (65535), the largest value the two
                // timeout bytes at the end of the payload can carry.
                if (timeout == null)
                {
                    timeout = ushort.MaxValue;
                }

                // Payload layout: 0x01, the line count, then for each line a length byte followed
                // by its bytes, then the two timeout bytes. For lines {"A","BC"} this gives 01 02
                // 01 'A' 02 'B' 'C', followed by the timeout.
                List<byte> commandData = new List<byte>();

                commandData.Add(0x01);
                commandData.Add((byte)lines.Length);

                foreach (var line in lines)
                {
                    // Each line is first encoded whole. Only a line whose encoded form is longer
                    // than 16 bytes is re-encoded char by char through TrimStringToMaxBytes, so
                    // every length byte written below is 16 or less.
                    byte[] lineBytes = RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder.GetBytes(line);

                    if (lineBytes.Length > 16)
                    {
                        lineBytes = TrimStringToMaxBytes(line, 16, RbaLib.Ram.Encoding.Emvl1Fallback.Emvl1Encoder);
                    }

                    commandData.Add((byte)lineBytes.Length);
                    commandData.AddRange(lineBytes);
                }

                // The timeout follows the last line: GetHighByte first, then GetLowByte.
                commandData.Add(RamUtil.GetHighByte(timeout.Value));
                commandData.Add(RamUtil.GetLowByte(timeout.Value));

                return new ReadsingleKeypadCommand(commandData.ToArray());
            }

            /// <summary>
            /// The 97 limit is checked on char count. Encoding.ASCII yields at most one byte per
            /// char, so the path bytes sent, with no length prefix, never exceed 97 either.
            /// </summary>
            public static RamDfsCommand CreateDirectory(string path)
            {
                if (path.Length > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                return new CreateDirectoryDfsCommand(Encoding.ASCII.GetBytes(path));
            }



            /// <summary>
            /// This method will create a file with the supplied data and path. The combined length of path and data,
            /// plus four bytes, may not exceed 1025 bytes. To write larger files please use the WriteFileBlock method.
            /// </summary>
            /// <exception cref="ArgumentException">If the path name is greater than 97 characters (bytes), or if the sum of data and the path supplied plus four is greater than 1025 bytes - then an Argument Exception will be thrown</exception>
            public static RamDfsCommand CreateFile(string path, string data)
            {
                // Encodes data as ASCII and leaves every check and the whole layout to the byte[]
                // overload.
                return CreateFile(path, Encoding.ASCII.GetBytes(data));
            }

            /// <summary>
            /// Builds [path length][path bytes][data length: GetLowByte, GetHighByte][data]. The
            /// size check lets path plus data reach 1021 at most; for example, a 20-char path
            /// allows up to 1001 data bytes. For path "A" and three data bytes the array is 7
            /// bytes: 01 'A', two length bytes, then the data.
            /// </summary>
            public static RamDfsCommand CreateFile(string path, byte[] data)
            {
                int pathLength = path.Length;
                int dataLength = data.Length;

                if (pathLength > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }
                if ((pathLength + dataLength + 4) > 1025)
                {
                    throw new ArgumentException("Maximum length is 1025");
                }

                var file = new byte[1 + pathLength + 2 + data.Length];

                // A single byte is enough for the path length, because it is capped at 97 above.
                file[0] = (byte)pathLength;

                // Path bytes start at offset 1, right after the length byte.
                Array.Copy(Encoding.ASCII.GetBytes(path), 0, file, 1, pathLength);
                // The data length takes two bytes, GetLowByte first; the 1025 cap keeps it well
                // inside 16 bits.
                file[1 + pathLength] = RamUtil.GetLowByte(dataLength);
                file[1 + pathLength + 1] = RamUtil.GetHighByte(dataLength);

                // Data starts after the 1 + pathLength + 2 header bytes.
                Array.Copy(data, 0, file, 1 + pathLength + 2, data.Length);

                return new CreateDataFileDfsCommand(file);
            }

            /// <summary>
            /// Builds one block of a file. The block holds a 4-byte size of the whole data array
            /// (least significant byte first), the path length and the path, a 2-byte block length,
            /// and then length bytes copied from data starting at offset. Every block carries the
            /// same total size; only offset and length change which slice is copied.
            /// </summary>
            internal static RamDfsCommand WriteFileBlock(string path, byte[] data, int offset, int length)
            {
                int pathLength = path.Length;
                if (pathLength > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                // Clamps length to what remains after offset, so the final block can be shorter.
                // Example: with 2500 data bytes, offset 2000 and length 1000, length becomes 500.
                if (data.Length - offset < length)
                {
                    length = data.Length - offset;
                }

                // The 7 extra bytes are 4 size bytes, 1 path-length byte and 2 block-length bytes.
                // With a 20-char path the largest block that passes the 1025 check is 1025 - 20 -
                // 7 = 998 bytes.
                int datalen = pathLength + length + 7;

                if (datalen > 1025)
                {
                    throw new ArgumentException("Maximum length is 1025");
                }

                var file = new byte[datalen];
                // The total size of data, shifted out one byte at a time from the low end.
                // Example: 2500 (0x09C4) becomes C4 09 00 00.
                file[0] = (byte)data.Length;
                file[1] = (byte)(data.Length >> 8);
                file[2] = (byte)(data.Length >> 16);
                file[3] = (byte)(data.Length >> 24);
                file[4] = (byte)pathLength;

                Array.Copy(Encoding.ASCII.GetBytes(path), 0, file, 5, pathLength);
                // The block length follows the path: GetLowByte, then GetHighByte.
                file[5 + pathLength] = RamUtil.GetLowByte(length);
                file[5 + pathLength + 1] = RamUtil.GetHighByte(length);

                // Copies only the clamped slice, placed right after the two block-length bytes.
                Array.Copy(data, offset, file, 5 + pathLength + 2, length);

                return new WriteDataFileBlockDfsCommand(file);
            }

            /// <summary>
            /// The payload is just the ASCII path, after the same 97-char check used by every path
            /// command here.
            /// </summary>
            public static RamDfsCommand ReadFile(string path)
            {
                if (path.Length > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                return new UploadDataFileDfsCommand(Encoding.ASCII.GetBytes(path));
            }

            /// <summary>
            /// The payload is the same as ReadFile's, the path bytes alone; only the command class
            /// it is wrapped in differs.
            /// </summary>
            public static RamDfsCommand ReadFileBlock(string path)
            {
                if (path.Length > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                return new UploadDataFileBlockDfsCommand(Encoding.ASCII.GetBytes(path));
            }

            /// <summary>
            /// The path is sent as ASCII with no length prefix or terminator.
            /// </summary>
            public static RamDfsCommand ListDirectory(string path)
            {
                if (path.Length > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                return new ListDFSDirectoryDfsCommand(Encoding.ASCII.GetBytes(path));
            }

            public static RamDfsCommand DeleteFile(string path)
            {
                if (path.Length > 97)
                {
                    throw new ArgumentException("Maximum path length is 97", "path");
                }

                return new DeleteDataFileDfsCommand(Encoding.ASCII.GetBytes(path));
            }


            /// <summary>
            /// Each call returns a new command with no payload; TurnOffScreenSaver below works the
            /// same way.
            /// </summary>
            public static RamCommand TurnOnScreenSaver()
            {
                return new TurnOnScreenSaverCommand();
            }

            public static RamCommand TurnOffScreenSaver()
            {
                return new TurnOffScreenSaverCommand();
            }

            /// <summary>
            /// Send this command to the PIN Pad to test
            /// communications at the time of initial boot or
            /// to restore communications by resetting the PIN
            /// Pad to its default conditions.
            /// </summary>
            public class ResetPINPadCommand : RamCommand
            {
                public ResetPINPadCommand()
                    : base(0x00, 0x00, 0x00)
                { }
            }

            public class ReadVersionCommand : RamCommand
            {
                public ReadVersionCommand()
                    : base(0x00, 0x01, 0x00)
                { }
            }

            /// <summary>
            /// Setters are private, so a version reply's fields are filled only through Parse.
            /// </summary>
            public class ReadVersionResponse
            {
                public bool Success { get; private set; }
                public string ShortHardwareIdentifier { get; private set; }
                public string FullHardwareIdentifier { get; private set; }
                public string SecurityFirmwareId { get; private set; }
                public string IccReaderHardwareVersion { get; private set; }
                public string IccReaderSoftwareVersion { get; private set; }
                public string SecurityComponentVersion { get; private set; }
                public string SecurityComponentCrc { get; private set; }
                public string EmvLevel2Version { get; private set; }
                public string EmvLevel2Crc { get; private set; }
                public string RetailPinPadPackageRelease { get; private set; }
                public string RetailApplicationVersion { get; private set; }
                public string VerifyLibraryVersion { get; private set; }
                public string VerifyLibraryCrc { get; private set; }
                public ushort TotalContactlessModules { get; private set; }
                public Dictionary<string, string> ContactlessModules { get; private set; }
                public string SecurityFileVersionNumber { get; private set; }

                /// <summary>
                /// Reads fixed-width ASCII fields at set offsets in response.Data, then a list
                /// whose length is given by a count. Offsets 31 to 37 are not read: the field
                /// before them ends at 30 and SecurityComponentCrc starts at 38.
                /// </summary>
                public static ReadVersionResponse Parse(IRamResponse response)
                {
                    ReadVersionResponse result = new ReadVersionResponse();
                    // A null or failed response returns an object with Success false and every
                    // other property at its default (null strings, zero count, null dictionary),
                    // so callers should check Success before reading fields.
                    if (response == null || !response.IsSuccess)
                    {
                        result.Success = false;
                        return result;
                    }

                    result.Success = true;

                    result.ShortHardwareIdentifier = Encoding.ASCII.GetString(response.Data, 0, 5).Trim();
                    result.FullHardwareIdentifier = Encoding.ASCII.GetString(response.Data, 5, 10).Trim();
                    result.SecurityFirmwareId = Encoding.ASCII.GetString(response.Data, 15, 4).Trim();
                    result.IccReaderHardwareVersion = Encoding.ASCII.GetString(response.Data, 19, 4).Trim();
                    result.IccReaderSoftwareVersion = Encoding.ASCII.GetString(response.Data, 23, 4).Trim();
                    result.SecurityComponentVersion = Encoding.ASCII.GetString(response.Data, 27, 4).Trim();
                    result.SecurityComponentCrc = Encoding.ASCII.GetString(response.Data, 38, 4).Trim();
                    result.EmvLevel2Version = Encoding.ASCII.GetString(response.Data, 42, 11).Trim();
                    result.EmvLevel2Crc = Encoding.ASCII.GetString(response.Data, 53, 4).Trim();
                    // From here on, the strings are kept as read: unlike the fields above, Parse
                    // does not trim them.
                    result.RetailPinPadPackageRelease = Encoding.ASCII.GetString(response.Data, 57, 7);
                    result.RetailApplicationVersion = Encoding.ASCII.GetString(response.Data, 64, 7);
                    result.VerifyLibraryVersion = Encoding.ASCII.GetString(response.Data, 71, 7);
                    result.VerifyLibraryCrc = Encoding.ASCII.GetString(response.Data, 78, 4);
                    // Two ASCII digits give the module count, e.g. "03" gives 3. ushort.Parse
                    // throws a FormatException if these two bytes are not digits.
                    result.TotalContactlessModules = ushort.Parse(Encoding.ASCII.GetString(response.Data, 82, 2));

                    // Module records start at 84, each made of 11 name bytes and 4 version bytes.
                    // With 3 modules the security file version therefore starts at 84 + 3 × 15 =
                    // 129.
                    int pointer = 84;
                    result.ContactlessModules = new Dictionary<string, string>();
                    for (int i = 0; i < result.TotalContactlessModules; i++)
                    {
                        string moduleName = Encoding.ASCII.GetString(response.Data, pointer, 11);
                        pointer += 11;
                        string moduleVersion = Encoding.ASCII.GetString(response.Data, pointer, 4);
                        pointer += 4;
                        // Names are used as keys untrimmed. Dictionary.Add throws an
                        // ArgumentException if two modules report the same 11-byte name.
                        result.ContactlessModules.Add(moduleName, moduleVersion);
                    }

                    result.SecurityFileVersionNumber = Encoding.ASCII.GetString(response.Data, pointer, 4);

                    return result;
                }
            }

            public class ReadCapabilitiesCommand : RamCommand
            {
                public ReadCapabilitiesCommand()
                    : base(0x00, 0x2, 0x00)
                { }
            }

            public class ReadCapabilitiesResponse
            {
                public bool Success { get; private set; }
                public bool TamperDetected { get; private set; }
                public bool ProximityCardsSupported { get; private set; }
                public bool PortableDevice { get; private set; }
                public MsrDeviceTransport CommsMethod { get; private set; }
                public bool SerialNumberPresent { get; private set; }
                public bool LedPresent { get; private set; }
                public bool BeeperPresent { get; private set; }
                public bool KeypadPresent { get; private set; }
                public bool PrinterPresent { get; private set; }
                public bool DisplayPresent { get; private set; }
                public bool DateTimeSupported { get; private set; }
                public bool MagneticCardSupport { get; private set; }
                public bool SmartCardSupport { get; private set; }
                public bool MagneticCardDataUkFormat { get; private set; }
                public bool CardReadIsSeperateSwipe { get; private set; }
                public bool CardReadOnRemoval { get; private set; }
                public bool CardReadOnInsertion { get; private set; }
                public bool MotorizedReaderPresent { get; private set; }
                public bool MagneticCardsCanBeRead { get; private set; }
                public bool DateTimeCanBeSet { get; private set; }
                public bool DateTimeCanBeRead { get; private set; }

                /// <summary>
                /// Stays null when byte 9 of the reply is 0x00.
                /// </summary>
                public List<string> DisplayFormats { get; private set; }
                public int PrintCharactersPerLine { get; private set; }
                /// <summary>
                /// Stays null when the device reports no key codes.
                /// </summary>
                public List<string> KeypadKeyCodes { get; private set; }
                public bool LedIndicatorPresent { get; private set; }
                public string SerialNumber { get; private set; }
                public string RemoteDeviceSerialNumber { get; private set; }

                /// <summary>
                /// Bytes 0, 1, 7 and 8 hold bit flags, and bytes 2 to 6 are not read. From byte 9
                /// the layout varies, so an index walks it in order: display formats, print width,
                /// key codes, extended capabilities, one byte passed over, a 10-char serial number,
                /// then a remote serial that ends at a 0x00 byte.
                /// </summary>
                public static ReadCapabilitiesResponse Parse(IRamResponse response)
                {
                    ReadCapabilitiesResponse result = new ReadCapabilitiesResponse();
                    // A null or failed response returns an object with Success false and all flags
                    // false.
                    if (response == null || !response.IsSuccess)
                    {
                        result.Success = false;
                        return result;
                    }

                    result.Success = true;

                    result.TamperDetected = (response.Data[0] & 0x40) == 0x40;
                    result.ProximityCardsSupported = (response.Data[0] & 0x20) == 0x20;
                    result.PortableDevice = (response.Data[0] & 0x10) == 0x10;
                    // Bits 1 to 3 of byte 0 pick the transport. Example: byte 0x03 gives (0x03 &
                    // 0x0E) >> 1 = 1, which is USB, while bit 0 of the same byte sets
                    // SerialNumberPresent. Values 4 to 7 map to Unspecified.
                    int commsByte = (response.Data[0] & 0x0E) >> 1;
                    switch (commsByte)
                    {
                        case 0: result.CommsMethod = MsrDeviceTransport.RS232; break;
                        case 1: result.CommsMethod = MsrDeviceTransport.USB; break;
                        case 2: result.CommsMethod = MsrDeviceTransport.TCP; break;
                        case 3: result.CommsMethod = MsrDeviceTransport.BT; break;
                        default: result.CommsMethod = MsrDeviceTransport.Unspecified; break;
                    }
                    result.SerialNumberPresent = (response.Data[0] & 0x01) == 0x01;

                    result.LedPresent = (response.Data[1] & 0x80) == 0x80;
                    result.BeeperPresent = (response.Data[1] & 0x40) == 0x40;
                    result.KeypadPresent = (response.Data[1] & 0x20) == 0x20;
                    result.PrinterPresent = (response.Data[1] & 0x10) == 0x10;
                    result.DisplayPresent = (response.Data[1] & 0x08) == 0x08;
                    result.DateTimeSupported = (response.Data[1] & 0x04) == 0x04;
                    result.MagneticCardSupport = (response.Data[1] & 0x02) == 0x02;
                    result.SmartCardSupport = (response.Data[1] & 0x01) == 0x01;

                    result.MagneticCardDataUkFormat = (response.Data[7] & 0x20) == 0x20;
                    result.CardReadIsSeperateSwipe = (response.Data[7] & 0x10) == 0x10;
                    result.CardReadOnRemoval = (response.Data[7] & 0x08) == 0x08;
                    result.CardReadOnInsertion = (response.Data[7] & 0x04) == 0x04;
                    result.DateTimeSupported = (response.Data[7] & 0x02) == 0x02;
                    result.MagneticCardsCanBeRead = (response.Data[7] & 0x01) == 0x01;

                    result.DateTimeCanBeSet = (response.Data[8] & 0x02) == 0x02;
                    result.DateTimeCanBeRead = (response.Data[8] & 0x01) == 0x01;

                    // The variable part starts at byte 9, after the date and time bits in byte 8.
                    // If that byte is non-zero, it is taken as the start of a list
                    // of two-char display formats that ends with a 0x00 byte.
                    int index = 9;

                    // Each entry is two ASCII chars, and the loop stops when the byte at an entry
                    // boundary is 0x00; the index++ after the loop then steps past that
                    // terminator. Example: 'A' 'B' 'C' 'D' 00 at bytes 9 to 13 gives ["AB", "CD"]
                    // and leaves index at 14. When byte 9 is itself 0x00, DisplayFormats stays
                    // null and that same zero byte is read next as the print width.
                    if (response.Data[index] != 0x00)
                    {
                        result.DisplayFormats = new List<string>();
                        while (true)
                        {
                            if (response.Data[index] == 0x00)
                            {
                                break;
                            }

                            result.DisplayFormats.Add(Encoding.ASCII.GetString(response.Data, index, 2));
                            index += 2;
                        }
                        index++;
                    }

                    // A nonzero print width moves index on by two, and a zero width by one.
                    // Example: from index 14, a width of 40 puts the next field at 16, and a width
                    // of 0 puts it at 15.
                    result.PrintCharactersPerLine = response.Data[index];
                    if (result.PrintCharactersPerLine != 0x00)
                    {
                        index++;
                    }
                    index++;

                    // Each byte up to 0x00 is stored as two hex digits, e.g. 0x0A becomes "0A",
                    // and the terminator is then skipped. With no codes the list stays null and
                    // the zero byte is not skipped, so it is read next as the
                    // extended-capabilities byte.
                    if (response.Data[index] != 0x00)
                    {
                        result.KeypadKeyCodes = new List<string>();
                        while (true)
                        {
                            if (response.Data[index] == 0x00)
                            {
                                break;
                            }

                            result.KeypadKeyCodes.Add(response.Data[index].ToString("X2"));
                            index++;
                        }
                        index++;
                    }

                    // Only bit 1 (0x02) of this byte is used.
                    byte extendedCapabilities = response.Data[index];
                    result.LedIndicatorPresent = (extendedCapabilities & 0x02) != 0x00;
                    index++;

                    // One more byte is passed over before the serial number.
                    index++;

                    // Ten ASCII chars, trimmed of padding; the index then moves to the remote
                    // serial.
                    result.SerialNumber = Encoding.ASCII.GetString(response.Data, index, 10).Trim();
                    index += 10;

                    // Starts empty, so a 0x00 right after the serial number leaves this as an
                    // empty string.
                    result.RemoteDeviceSerialNumber = string.Empty;
                    // Reads until a 0x00 byte. If the data ends without one, indexing past the end
                    // throws an IndexOutOfRangeException; the same holds for the other
                    // zero-terminated loops above.
                    while (true)
                    {
                        if (response.Data[index] == 0x00)
                        {
                            break;
                        }
                        result.RemoteDeviceSerialNumber += response.Data[index].ToString();
                        index++;
                    }

                    return result;
                }
            }

            /// <summary>
            /// Unlike most commands here, this one derives from RamExplicitLengthCommand rather
            /// than RamCommand.
            /// </summary>
            public class BatteryStatus : RamExplicitLengthCommand
            {
                public BatteryStatus() : base(0x83, 0x21, 0x00) { }
            }

            public class BatteryResponse
            {
                public bool Success { get; private set; }

                public UInt16 RemainingCapacityPercent { get; private set; }
                public UInt16 RemainingCapacityStep { get; private set; }
                public enum ChargeStatus
                {
                    Discharging = 0x00,
                    FastCharging = 0x01,
                    TricklyCharging = 0x02,
                    ChargeStarting = 0x03,
                    Unknown = 0xFF
                }
                public ChargeStatus ChargingStatus { get; private set; }

                public enum DockingStatus
                {
                    OffBase = 0x00,
                    DockedOnBaseOrCharger = 0x01,
                    Unknown = 0xFF
                }
                public DockingStatus DockStatus { get; private set; }

                public enum PackStatus
                {
                    OK = 0x00,
                    CommsFailure = 0x01,
                    DataError = 0x02,
                    Unknown = 0x03
                }
                public PackStatus BatteryPackStatus { get; private set; }

                /// <summary>
                /// Reads five bytes, one per property. Percent and step come from single bytes, so
                /// each lies in the range 0 to 255.
                /// </summary>
                public static BatteryResponse Parse(IRamResponse response)
                {
                    BatteryResponse result = new BatteryResponse();
                    if (response == null || !response.IsSuccess)
                    {
                        result.Success = false;
                        return result;
                    }

                    result.Success = true;

                    result.RemainingCapacityPercent = response.Data[0];
                    result.RemainingCapacityStep = response.Data[1];
                    // Enum casts do not check their value, so a byte with no named member, such as
                    // 0x05 here, is kept as an unnamed enum value rather than becoming Unknown.
                    result.ChargingStatus = (ChargeStatus)response.Data[2];
                    result.DockStatus = (DockingStatus)response.Data[3];
                    result.BatteryPackStatus = (PackStatus)response.Data[4];

                    return result;
                }
            }

            public class ReadDateandTimeCommand : RamCommand
            {
                public ReadDateandTimeCommand()
                    : base(0x00, 0x03, 0x00)
                { }

                /// <summary>
                /// Expects 14 ASCII digits: a four-digit year, then two digits each for month, day,
                /// hour, minute and second. Substring throws if the data is shorter, int.Parse
                /// throws on non-digits, and the DateTime constructor throws on out-of-range parts
                /// such as month 13. The result is tagged DateTimeKind.Utc.
                /// </summary>
                public static DateTime ParseReadDateandTimeResponse(byte[] responseData)
                {
                    string responseString = Encoding.ASCII.GetString(responseData);
                    int year = int.Parse(responseString.Substring(0, 4));
                    int month = int.Parse(responseString.Substring(4, 2));
                    int day = int.Parse(responseString.Substring(6, 2));
                    int hour = int.Parse(responseString.Substring(8, 2));
                    int mins = int.Parse(responseString.Substring(10, 2));
                    int secs = int.Parse(responseString.Substring(12, 2));
                    return new DateTime(year, month, day, hour, mins, secs, DateTimeKind.Utc);
                }
            }
            public class SetDateandTimeCommand : RamCommand
            {
                private SetDateandTimeCommand(byte[] data)
                    : base(0x00, 0x03, 0x01, data)
                { }
                /// <summary>
                /// The constructor is private, so this is the only way to build the command. The
                /// payload is the host's DateTime.Now as 14 ASCII digits in yyyyMMddHHmmss, the
                /// same field layout ParseReadDateandTimeResponse reads.
                /// </summary>
                public static SetDateandTimeCommand GetCommand()
                {
                    return new SetDateandTimeCommand(Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyyMMddHHmmss")));
                }
            }
            public class Get24HourResetCounterCommand : RamCommand
            {
                public Get24HourResetCounterCommand(byte[] data)
                    : base(0x00, 0x03, 0x02, data)
                { }
            }

            public class Enable24HourResetsCommand : RamCommand
            {
                public Enable24HourResetsCommand()
                    : base(0x00, 0x03, 0x03)
                { }
            }

            public class SetPCIv4RebootTimeCommand : RamCommand
            {

                public SetPCIv4RebootTimeCommand(byte[] data)
                    : base(0x00, 0x03, 0x04, data)
                { }

            }

            public class GetPCIv4RebootTimeCommand : RamCommand
            {

                public GetPCIv4RebootTimeCommand()
                    : base(0x00, 0x03, 0x05)
                { }

            }

            public class MaintenanceModeCommand : RamCommand
            {
                public MaintenanceModeCommand() : base(0x00, 0x05, 0x00) { }
            }


            public class ConfigureTerminalModeCommand : RamCommand
            {
                /// <summary>
                /// Both the p2 byte and the data pass through unchanged; any validation is left to
                /// the caller.
                /// </summary>
                public ConfigureTerminalModeCommand(byte p2, byte[] data)
                    : base(0x00, 0x06, p2, data)
                { }
            }

            public class ReadLifeTimeCounterCommand : RamCommand
            {
                public ReadLifeTimeCounterCommand(byte p2)
                    : base(0x00, 0x07, p2)
                { }
            }



            public class GetConfigurationMarkerCommand : RamCommand
            {
                public GetConfigurationMarkerCommand() : base(0x00, 0x08, 0x00) { }
            }

            public class SendConfigurationReportCommand : RamCommand
            {
                public SendConfigurationReportCommand() : base(0x00, 0x08, 0x01) { }
            }

            public class ReturnConfigurationReportCommand : RamCommand
            {
                public ReturnConfigurationReportCommand() : base(0x00, 0x08, 0x02) { }
            }

            public class CardInsertionStatusCommand : RamCommand
            {
                public CardInsertionStatusCommand()
                    : base(0x01, 0x00, 0x00)
                { }
            }
            public class WaitforInsertionCommand : RamCommand
            {
                public WaitforInsertionCommand(byte[] data)
                    : base(0x01, 0x01, 0x00, data)
                { }
            }
            public class WaitforRemovalCommand : RamCommand
            {
                public WaitforRemovalCommand(byte[] data)
                    : base(0x01, 0x02, 0x00, data)
                { }
            }
            public class LockUnlockCardCommand : RamCommand
            {
                public LockUnlockCardCommand(byte p2)
                    : base(0x01, 0x05, p2)
                { }
            }

            public class ReadBarcodeCommand : RamCommand
            {
                private ReadBarcodeCommand(byte[] data)
                    : base(0x00, 0x0C, 0x00, data)
                {

                }

                /// <summary>
                /// Factory method accepting the parameters to build the read barcode command.
                /// </summary>
                /// <param name="timeout">The duration the PIN Pad will wait to receive a valid barcode, in seconds.</param>
                /// <param name="ledOn">Enables the laser beam during the scanning process.</param>
                /// <param name="barCodeTypes">An enumeration describing the charactersitics of the bar code.</param>
                public static ReadBarcodeCommand CreateReadBarCodeCommand(int timeout, bool ledOn, BarCodeTypes barCodeTypes)
                {
                    // Packs six bytes: the LED flag (01 or 00), the timeout's low byte, its high
                    // byte, then the bar code mask as three bytes, most significant first.
                    // Example: timeout 30 with Ean | Upc (0x03) and the LED on gives 01 1E 00 00
                    // 00 03. Only the low 16 bits of timeout and the low 24 bits of the mask are
                    // sent.
                    byte[] r = new byte[] {
                        ledOn ? (byte) 0x01 : (byte) 0x00,
                        (byte)timeout,
                        (byte)(timeout>>8),
                        0,
                        0,
                        0
                    };

                    int barCodeTypesInt = (int)barCodeTypes;

                    r[5] = (byte)barCodeTypesInt;
                    r[4] = (byte)(barCodeTypesInt >> 8);
                    r[3] = (byte)(barCodeTypesInt >> 16);

                    return new ReadBarcodeCommand(r.ToArray());
                }

                /// <summary>
                /// Same as the three-argument overload, with BarCodeTypes.Default as the mask.
                /// </summary>
                public static ReadBarcodeCommand CreateReadBarCodeCommand(int timeout, bool ledOn)
                {
                    return CreateReadBarCodeCommand(timeout, ledOn, BarCodeTypes.Default);
                }

                /// <summary>
                /// Bar Code Types that can be decoded by the bar code scanner. The "OR" operator
                /// can be used to combine more than one type.
                /// </summary>
                /// <example>
                /// To specify that both UPC and EAN bar codes types need to be decoded, use: 
                /// <code>
                /// BarCodeTypes.Ean | BarCodeTypes.Upc
                /// </code>
                /// Alternatively, use <code>BarCodeTypes.Default</code> for the default selection, or
                /// <code>BarCodeTypes.All</code> to accept all bar code types present in the the following list:
                /// * Aztec
                /// * Codabar
                /// * Code 11
                /// * Code 128
                /// * Code 39
                /// * Code 93
                /// * Composite
                /// * Datamatrix
                /// * Interleaved 2 of 5
                /// * Matrix 2 of 5
                /// * MaxiCode
                /// * MicroPDF417
                /// * NEC 2 of 5
                /// * MSI Plessy
                /// * PDF417
                /// * Pharamceutical Code
                /// * Postal Code (Delta)
                /// * QR Code
                /// * Reduced Space Symbology (RSS)
                /// * Straight 2 of 5 IATA
                /// * Telepen
                /// * EAN
                /// * UPC
                /// </example>
                [Flags]
                public enum BarCodeTypes
                {
                    /// <summary>
                    /// The single-bit members below each take one of the 24 bits that
                    /// CreateReadBarCodeCommand sends, and All sets every one of them. Combined
                    /// values are built with |.
                    /// </summary>
                    None = 0x00,
                    Default = 0xCEE133,
                    All = 0xFFFFFF,
                    [Description("aztec")]
                    Aztec = 0x800000,
                    [Description("codabar")]
                    Codabar = 0x400000,
                    [Description("codablocka")]
                    Codablock = 0x200000,
                    [Description("code11")]
                    C11 = 0x100000,
                    [Description("code128")]
                    C128 = 0x80000,
                    [Description("code39")]
                    C39 = 0x40000,
                    [Description("code93")]
                    C93 = 0x20000,
                    [Description("gs1databarexpanded")]
                    Composite = 0x10000,
                    [Description("datamatrix")]
                    DataMatrix = 0x8000,
                    [Description("i2of5")]
                    Interleaved = 0x4000,
                    [Description("matrix2of5")]
                    Matrix2of5 = 0x2000,
                    [Description("maxicode")]
                    MaxiCode = 0x1000,
                    [Description("micropdf")]
                    MicroPdf417 = 0x0800,
                    [Description("nec2of5")]
                    Nec2of5 = 0x400,
                    [Description("msi")]
                    MsiPlessy = 0x200,
                    [Description("pdf417")]
                    Pdf417 = 0x100,
                    [Description("pharmacode")]
                    Pharamcode = 0x80,
                    [Description("postnet")]
                    PostalCode = 0x40,
                    [Description("qrcode")]
                    QrCode = 0x20,
                    [Description("gs1databarlimited")]
                    ReducedSpaceSymbology = 0x10,
                    [Description("standard2of5")]
                    Straight2of5 = 0x08,
                    [Description("telepen")]
                    Telepen = 0x04,
                    [Description("ean")]
                    Ean = 0x02,
                    [Description("upc")]
                    Upc = 0x01
                };

                /// <summary>
                /// Parses a ReadBarcodeCommand response.
                /// </summary>
                /// <param name="response">Response data, starting with the bar code type.</param>
                /// <param name="quality">Out parameter that contains the quality information.</param>
                /// <param name="barCodeType">Out parameter that contains the bar code type.</param>
                /// <returns>Contents of the bar code.</returns>
                public static string ParseBarcodeResponse(byte[] response, out int quality, out BarCodeTypes barCodeType)
                {

                    // Layout: a 3-byte type mask, a 4-byte quality and a 2-byte text length, each
                    // most significant byte first, then the UTF-8 bar code text from offset 9.
                    // Adding ints to the enum works on its underlying value, so the three shifted
                    // bytes rebuild the mask. Example: 00 00 20 | 00 00 00 64 | 00 05 followed by
                    // five bytes gives QrCode, quality 100 and a five-byte string.
                    barCodeType = BarCodeTypes.None;
                    barCodeType += response[0] << 16;
                    barCodeType += response[1] << 8;
                    barCodeType += response[2];
                    quality = 0;
                    quality += response[3] << 24;
                    quality += response[4] << 16;
                    quality += response[5] << 8;
                    quality += response[6];
                    int barCodeLength = 0;
                    barCodeLength += response[7] << 8;
                    barCodeLength += response[8];
                    // GetString throws an ArgumentOutOfRangeException if fewer than barCodeLength
                    // bytes follow offset 9.
                    return Encoding.UTF8.GetString(response, 9, barCodeLength);
                }
            }

            public class DisplayQrCodeCommand : RamCommand
            {
                private DisplayQrCodeCommand(byte[] data)
                    : base(0x07, 0x00, 0x00, data)
                { }

                public static DisplayQrCodeCommand CreateDisplayQrCodeCommand(string data)
                {
                    // The UTF-8 bytes of the text are the whole payload, with no length prefix.
                    return new DisplayQrCodeCommand(Encoding.UTF8.GetBytes(data));
                }
            }

            public class PowerDownCardCommand : RamCommand
            {
                public PowerDownCardCommand()
                    : base(0x02, 0x00, 0x00)
                { }
            }
            public class PowerUpCardCommand : RamCommand
            {
                public PowerUpCardCommand()
                    : base(0x02, 0x01, 0x00)
                { }
            }
            public class WarmResetCardCommand : RamCommand
            {
                public WarmResetCardCommand()
                    : base(0x02, 0x02, 0x00)
                { }
            }

            public class ReadMagneticStripeCommand : RamCommand
            {
                public ReadMagneticStripeCommand(byte p2, byte[] data)
                    : base(0x03, 0x02, p2, data)
                { }
            }

            public class DisplayControlCommand : RamCommand
            {
                public DisplayControlCommand(byte p2, byte[] data)
                    : base(0x04, 0x00, p2, data)
                { }

                /// <summary>
                /// P2 values with a name. The other callers pass 0 (lane closed), 3 (lane open) and
                /// 4 (clear); InitializationBehavior's value is chosen, beside them.
                /// </summary>
                public static class DisplayControlOption
                {
                    public const byte InitializationBehavior = 0x05;
                }
            }

            public class DisplayTextusingCodeTableCommand : RamCommand
            {
                public DisplayTextusingCodeTableCommand(byte[] data)
                    : base(0x05, 0x00, 0x01, data)
                { }
            }

            public class DisplayFormattedTextCommand : RamCommand
            {
                public DisplayFormattedTextCommand(byte[] data)
                    : base(0x05, 0x00, 0x02, data)
                { }
            }

            public class DisplayBitmapCommand : RamCommand
            {
                public DisplayBitmapCommand(byte[] data)
                    : base(0x06, 0x00, 0x00, data)
                { }
            }
            public class KeypadControlCommand : RamCommand
            {
                public KeypadControlCommand(byte p2, byte[] data)
                    : base(0x08, 0x00, p2, data)
                { }
            }
            public class ReadKeypadCommand : RamCommand
            {
                public ReadKeypadCommand(byte p2, byte[] data)
                    : base(0x09, 0x00, p2, data)
                { }
            }
            public class ReadsingleKeypadCommand : RamCommand
            {
                public ReadsingleKeypadCommand(byte[] data)
                    : base(0x09, 0x01, 0x00, data)
                { }
            }

            public class GenerateBeepCommand : RamCommand
            {
                public GenerateBeepCommand(byte[] data)
                    : base(0x0A, 0x00, 0x00, data)
                { }
            }
            public class LEDControlCommand : RamCommand
            {
                public LEDControlCommand(byte p2)
                    : base(0x0A, 0x01, p2)
                { }
            }

            public class WaitforEventCommand : RamCommand
            {
                public WaitforEventCommand(byte p2, byte[] data)
                    : base(0x0C, 0x00, p2, data)
                { }
            }

            public partial class MenuSelectionCommand : RamCommand
            {

                public MenuSelectionCommand(byte[] data)
                    : base(0x0D, 0x01, 0x00, data)
                { }

                /// <summary>
                /// Puts the optional heading line before the options, then runs all the lines
                /// through a RamForm built for the given languages and owner, along with the
                /// placeholders. The form's plain text is split on '\n' and handed to
                /// MenuSelectionCommandWithoutParsing.
                /// </summary>
                public static MenuSelectionCommand
                    GetMenuSelectionCommand(string text, string[] options, string currentLanguageCode, string defaultLanguageCode, IDictionary<string, string> placeholders, RamMsrDevice owner)
                {
                    // The capacity matches the lines added: one per option, plus one if text is
                    // not null.
                    var lines = new List<string>(options.Length + (text == null ? 0 : 1));
                    if (text != null)
                    {
                        lines.Add(text);
                    }
                    lines.AddRange(options);

                    var form = new RamForm(currentLanguageCode, defaultLanguageCode, owner);
                    form.Load(lines.ToArray(), placeholders, true, false);

                    // RemoveEmptyEntries drops blank lines, so a line that comes out empty after
                    // rendering is removed and every later line moves up one place.
                    return MenuSelectionCommandWithoutParsing(form.GetPlainText().Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                }

            }

        }
    }
}
