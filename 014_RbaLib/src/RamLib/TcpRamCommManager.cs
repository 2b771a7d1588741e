using MsrLib;

namespace RamLib
{
	/// <summary>
	/// The RAM link over TCP: the same framing, link set-up and ACK sequence as over USB, on the
	/// terminal's socket stream.
	/// </summary>
	internal class TcpRamCommManager : RamCommManagerUsb
	{
		public TcpRamCommManager(IGenericStreamDevice stream, IStreamPump pump, LogShim logger)
			: base(stream, pump, logger)
		{
		}
	}
}
