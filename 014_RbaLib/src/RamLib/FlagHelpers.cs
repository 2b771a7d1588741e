using RbaLib.Ram;

namespace RamLib
{
	internal static class FlagHelpers
	{
		/// <summary>
		/// True when every bit of flag is set in value; NotFound (no bits) is never reported as set.
		/// </summary>
		public static bool HasFlag(BinIndexOptions value, BinIndexOptions flag)
		{
			return flag != BinIndexOptions.NotFound && (value & flag) == flag;
		}
	}
}
