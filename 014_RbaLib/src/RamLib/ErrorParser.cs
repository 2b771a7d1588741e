namespace RamLib
{
	/// <summary>
	/// Text of a terminal error reply for the logs: the status word and its description.
	/// </summary>
	internal static class ErrorParser
	{
		public static string ParseError(RamMsrDevice.IRamResponse response)
		{
			if (response == null)
				return "(no response)";
			return string.Format("{0:X4} {1}", response.ResponseCode, response.ResponseDescription);
		}
	}
}
