using System;
using System.IO;

using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Core;

namespace ICSharpCode.SharpZipLib.BZip2
{
	/// <summary>
	/// Thin wrappers that copy a whole stream through SharpZipLib's BZip2 streams using a 4096-byte
	/// buffer.
	/// </summary>
	internal static class BZip2
	{
		/// <summary>
		/// Decompress the <paramref name="inStream">input</paramref> writing
		/// uncompressed data to the <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream containing data to decompress.</param>
		/// <param name="outStream">The output stream to receive the decompressed data.</param>
		/// <param name="isStreamOwner">Both streams are closed on completion if true.</param>
		public static void Decompress(Stream inStream, Stream outStream, bool isStreamOwner)
		{
			// A null stream is rejected before any BZip2 stream is created, so nothing has been
			// opened yet and there is nothing to close.
			if (inStream == null || outStream == null)
			{
				throw new Exception("Null Stream");
			}

			try
			{
				using (BZip2InputStream bzipInput = new BZip2InputStream(inStream))
				{
					// With ownership set, disposing the BZip2 stream at the end of the using block
					// also closes inStream.
					bzipInput.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(bzipInput, outStream, new byte[4096]);
				}
			}
			finally
			{
				// Runs even when decompression throws, so when ownership is requested both streams
				// end up closed on failure too.
				if (isStreamOwner) {
					// inStream is closed by the BZip2InputStream if stream owner
					outStream.Close();
				}
			}
		}

		/// <summary>
		/// Compress the <paramref name="inStream">input stream</paramref> sending
		/// result data to <paramref name="outStream">output stream</paramref>
		/// </summary>
		/// <param name="inStream">The readable stream to compress.</param>
		/// <param name="outStream">The output stream to receive the compressed data.</param>
		/// <param name="isStreamOwner">Both streams are closed on completion if true.</param>
		/// <param name="level">Block size acts as compression level (1 to 9) with 1 giving
		/// the lowest compression and 9 the highest.</param>
		public static void Compress(Stream inStream, Stream outStream, bool isStreamOwner, int level)
		{
			if (inStream == null || outStream == null)
			{
				throw new Exception("Null Stream");
			}

			try
			{
				// The level is passed straight through as the block size; no range check is done
				// here.
				using (BZip2OutputStream bzipOutput = new BZip2OutputStream(outStream, level))
				{
					// Disposal flushes the final compressed block into outStream, and with
					// ownership set it also closes outStream.
					bzipOutput.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(inStream, bzipOutput, new byte[4096]);
				}
			}
			finally
			{
				// Runs even on failure, so with ownership requested inStream is closed however
				// compression ends.
				if (isStreamOwner) {
					// outStream is closed by the BZip2OutputStream if stream owner
					inStream.Close();
				}
			}
		}
	}
}
