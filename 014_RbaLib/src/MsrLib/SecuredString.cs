using System;

namespace MsrLib
{
	/// <summary>
	/// Input the cardholder typed on the device, with the SecurityMode it was entered under. With
	/// SecurityMode.Masked, ToString() does not show the value; GetSecuredString() always gives it.
	/// </summary>
	[Serializable]
	public sealed class SecuredString
	{
		private readonly string _value;
		private readonly SecurityMode _securityMode;

		public SecuredString(string value, SecurityMode securityMode)
		{
			_value = value;
			_securityMode = securityMode;
		}

		public SecurityMode SecurityMode { get { return _securityMode; } }

		public string GetSecuredString()
		{
			return _value;
		}

		public override string ToString()
		{
			if (_securityMode == SecurityMode.None || _value == null)
				return _value;
			return new string('*', _value.Length);
		}
	}
}
