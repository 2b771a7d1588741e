/*
 * Signals a refused operation while an earlier one still runs; the parameterless form supplies a
 * default message.
 */
using System;
using System.Xml.Serialization;

using MsrLib.Logging;
using MsrLib.InternalUtil;

namespace MsrLib
{
	[Serializable]
	public class MsrDeviceBusyException : MsrException
	{
		public MsrDeviceBusyException() : this("Cannot begin a new operation while a previous operation is still in progress.")
		{
		}

		public MsrDeviceBusyException(String message)
			: base(message)
		{
		}
	}
}
