using System;
using System.Text;
using MsrLib;

using RbaLib.Upp.Utilities;

namespace RbaLib.Upp.Messages
{
	/// <summary>
	/// Serialization utility.  Primarily used when a new image is to be
	/// saved on the UPP device.
	/// </summary>
	internal static class FileWriteRequest
	{
		/// <summary>
		/// All FileWriteRequests have this 13-character header.
		/// </summary>
		public const int HeaderSize = 13;

		/// <summary>Identifies the file write request.</summary>
		public const string Id = "62.";

		public const string P62_REQ_UNPACK_FLAG = "0";

		/// <summary>
		/// The reserved memory block - fill with the value "0000".
		/// </summary>
		public const string ReqReserved = "0000";


		/// <summary>
		/// Prepares a P62 message that contains the next block of data supplied
		/// by the encoder.
		/// </summary>
		/// <param name="messageEncoding">The character encoding that should be used to
		/// convert strings to bytes.  It is <b>highly</b> recommended that
		/// the <see cref="M:P:RbaLib.Upp.Utilities.Utils.UppEncoding" />be used.</param>
		/// <param name="fileName">The file name that should be written to on the UPP device.
		/// It is only written into the first request.</param>
		/// <param name="encoder">The class that is responsible for encoding the bytes of the file.</param>
		/// <param name="buffer">The buffer, which must have a minimum size of 
		/// <see cref="F:R:RbaLib.Upp.Messages.FileWriteRequest.HeaderSize" /> + the
		/// <see cref="M:P:RbaLib.Upp.Utilities.IUppFileEncoder.MaxBlockSize" />.  If the function
		/// receives an array with a smaller size, it will create a new one.
		/// </param>
		/// <param name="packetNumber">The zero-based packet number; the number written to the request
		/// runs from 1 to 99.</param>
		/// <param name="unpackFlag">Instructs UPP how it should unpack the file.</param>
		/// <param name="downloadSpeed">The UPP link speed that should be used.</param>
		public static byte[] Serialize(Encoding messageEncoding, string fileName, UppFileEncoder encoder, ref byte[] buffer, int packetNumber, UnpackFlag unpackFlag, DownloadSpeed downloadSpeed)
		{
			// A buffer that is too small is replaced and handed back through ref, so the caller
			// can reuse it for the following packets.
			if (buffer == null || buffer.Length < HeaderSize + encoder.MaxBlockSize)
			{
				// Always allocate enough space for a zipped block, even if the contents are not.
				buffer = new byte[HeaderSize + encoder.MaxBlockSize];
			}

			// The device field holds only 1 to 99, so the zero-based count wraps: packet 0 gives
			// 1, packet 98 gives 99, packet 99 gives 1 again.
			int currentPacket = packetNumber % 99 + 1;

			// Bytes 0 to 2 hold "62.", byte 3 the record type, byte 4 the encoding, bytes 5 and 6
			// the packet number, bytes 7 to 10 the reserved field, byte 11 the unpack flag and
			// byte 12 the speed.
			Array.Copy(messageEncoding.GetBytes(Id), buffer, 3);

			// The first request starts a new file; all later ones are continuations.
			if (packetNumber == 0)
			{
				buffer[3] = (byte) RecordType.NewFileFirstRecord;
			}
			else
			{
				buffer[3] = (byte) RecordType.Continuation;
			}

			// Set the encoding method.
			if (encoder.EncodingFormat == EncodingFormat.SevenBit)
			{
				buffer[4] = (byte) EncodingFormat.SevenBit;
			}
			else
			{
				buffer[4] = (byte) EncodingFormat.EightBit;
			}

			// Next, convert the current packet number into a string,
			// and insert and encode that into the array.
			string packetNumberString = currentPacket.ToString("D2");
			// "D2" keeps the packet number at two digits, so packet 5 is written as "05".
			Array.Copy(messageEncoding.GetBytes(packetNumberString),
				0,
				buffer,
				5,
				2);

			// Insert the reserved memory flag and unpack flag
			Array.Copy(messageEncoding.GetBytes(ReqReserved),
				0,
				buffer,
				7,
				ReqReserved.Length);

			buffer[11] = (byte) unpackFlag;
			buffer[12] = (byte) downloadSpeed;

			int currentIndex = HeaderSize;

			// Copy the filename after the header with a terminating byte
			if (packetNumber == 0)
			{
				// The file name appears only in the first packet, ended by the 0x1C field
				// separator; later packets start their data straight after the 13-byte header.
				string fileDataWithTerminator = fileName + '\x1c';
				// The copy length is counted in characters, which equals the byte count only for
				// single-byte encodings.
				Array.Copy(messageEncoding.GetBytes(fileDataWithTerminator), 0, buffer, HeaderSize, fileDataWithTerminator.Length);
				currentIndex += fileDataWithTerminator.Length;
			}

			// Pack the file contents into the buffer array.
			int encoderBytes = encoder.FillArray(buffer, currentIndex);

			// The buffer is trimmed only when it is larger than what was written, so a final short
			// block never carries stale bytes from an earlier, fuller block.
			if (currentIndex + encoderBytes < buffer.Length)
			{
				// There are not enough file image bytes left to fill the
				// buffer, so create a smaller array to hold the request, and copy
				// the remaining data.
				byte[] newBuffer = new byte[currentIndex + encoderBytes];
				Array.Copy(buffer, newBuffer, currentIndex + encoderBytes);
				buffer = newBuffer;
			}

			// The record type is patched only after the encoder has filled the block, because only
			// then is it known whether this block consumed the last of the file.
			if (encoder.Offset == encoder.Length)
			{
				if (packetNumber == 0)
				{
					buffer[3] = (byte) RecordType.NewFileOnlyRecord;
				}
				else
				{
					buffer[3] = (byte) RecordType.LastRecord;
				}
			}

			return buffer;
		}

		/// <summary>
		/// Builds a header-only request that asks the device to install a file that has already
		/// been sent, with the same field layout as a data block.
		/// </summary>
		public static byte[] SerializeUnpackAndInstallRequest(Encoding messageEncoding, string fileName)
		{
			return Serialize(messageEncoding, fileName, RecordType.InstallOnly, EncodingFormat.EightBit, UnpackFlag.UnpackOnDownload, DownloadSpeed.Fast);
		}

		/// <summary>
		/// The abort request carries only the "62." prefix and the record type, with nothing after
		/// them.
		/// </summary>
		public static byte[] SerializeAbort(Encoding messageEncoding)
		{
			return Serialize(messageEncoding, string.Empty, RecordType.Abort, EncodingFormat.EightBit, UnpackFlag.UnpackOnDownload, DownloadSpeed.Fast);
		}

		/// <summary>
		/// Builds a request that holds a header and an optional file name but no file data; the
		/// builder's initial size is only a capacity hint.
		/// </summary>
		private static byte[] Serialize(Encoding messageEncoding, string fileName, RecordType recordType, EncodingFormat encodingFormat, UnpackFlag unpackFlag, DownloadSpeed downloadSpeed)
		{
			ByteArrayBuilder builder = new ByteArrayBuilder(messageEncoding, HeaderSize + fileName.Length);
			builder.Append(Id);
			builder.Append((char) recordType);
		
			// The packet number field is "00" here, since these requests carry no file data.
			if (recordType != RecordType.Abort)
			{
				builder.Append((char) encodingFormat);
				builder.Append("00");
				builder.Append(ReqReserved);
				builder.Append((char) unpackFlag);
				builder.Append((char) downloadSpeed);

				if (!string.IsNullOrEmpty(fileName))
				{
					builder.Append(fileName);
				}
			}

			return builder.ToByteArray();
		}

		/// <summary>
		/// The UPP link speed that should be used to complete file transfer and signature verification.
		/// </summary>
		public enum DownloadSpeed
		{
			/// <summary>
			/// Use the normal standard link speed.
			/// </summary>
			Standard = 48,
			/// <summary>
			/// Use the faster link speed.
			/// </summary>
			Fast = 49
		}

		/// <summary>
		/// Specifies how the file data is encoded.
		/// </summary>
		public enum EncodingFormat
		{
			/// <summary>
			/// These values are the ASCII codes of the characters '7' and '8', which are written
			/// into the header.
			/// </summary>
			SevenBit = 55,
			EightBit = 56
		}

		/// <summary>
		/// Specifies the kind of record held in a file write request.
		/// </summary>
		public enum RecordType
		{
			/// <summary>
			/// The first record is also the last record of the file.
			/// </summary>
			NewFileOnlyRecord = 48,
			/// <summary>
			/// The first record of a file that spans several records.
			/// </summary>
			NewFileFirstRecord = 49,
			/// <summary>
			/// The record is a continuation of a file.
			/// </summary>
			Continuation = 50,
			/// <summary>
			/// The record is the last record.
			/// </summary>
			LastRecord = 51,
			/// <summary>
			/// Instructs UPP to set version used during install of RKI signatures.
			/// </summary>
			SetRkiVersion = 52,
			/// <summary>
			/// Instructs UPP to unpack and install the compressed file.
			/// </summary>
			InstallOnly = 53,
			/// <summary>Instructs UPP to abort pack-and-install.</summary>
			Abort = 57,
		}

		/// <summary>
		/// Specifies how a file is to be unpacked.
		/// </summary>
		public enum UnpackFlag
		{
			/// <summary>
			/// These values are the ASCII codes of the characters '0' and '1'.
			/// </summary>
			UnpackOnDownload = 48,
			StageOnDevice = 49
		}
	}
}
