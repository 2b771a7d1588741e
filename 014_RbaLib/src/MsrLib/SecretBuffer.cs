using System;

namespace MsrLib
{
	/// <summary>
	/// The clear bytes of a SecretString (see SecretString.GetBuffer), wiped when disposed.
	/// </summary>
	public sealed class SecretBuffer : IDisposable
	{
		internal SecretBuffer(byte[] array)
		{
			Array = array;
		}

		public byte[] Array { get; private set; }

		public void Dispose()
		{
			if (Array != null)
			{
				System.Array.Clear(Array, 0, Array.Length);
				Array = null;
			}
		}
	}
}
