/*
 * Holds process-wide engine settings and identity text. Name, LongName and Version read the
 * executing assembly's metadata on every call. The settable options live in static fields, so a
 * value set by any caller is seen by all later callers until the process ends.
 */
using System;
using System.Reflection;
using ZalroNo;
using System.Globalization;

namespace ZalroNo
{
	#region  EngineProperties
	static class EngineProperties
	{
		private static bool _hostTraceWithProtocol = true;
		private static bool _allowSSLCertificateNameMismatch = true;
		private static string _driversFolder = null;

		public static string Name
		{
			// Takes the first AssemblyProductAttribute. If the assembly has none, the [0] index
			// throws IndexOutOfRangeException; LongName below behaves the same way for its
			// description attribute.
			get { return ((AssemblyProductAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product; }
		}

		public static string LongName
		{
			get { return ((AssemblyDescriptionAttribute) Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description; }
		}

		public static string Version
		{
			get {
				Version v = Assembly.GetExecutingAssembly().GetName().Version;
				return string.Format(CultureInfo.InvariantCulture, "{0}.{1:00}.{2:0} ({3})", v.Major, v.Minor, v.Build, Assembly.GetExecutingAssembly().GetName().Name);
			}
		}

		public static bool HostTraceWithProtocol
		{
			get { return _hostTraceWithProtocol; }
			set { _hostTraceWithProtocol = value; }
		}

		public static bool AllowSslCertificateNameMismatch
		{
			get { return _allowSSLCertificateNameMismatch; }
			set { _allowSSLCertificateNameMismatch = value; }
		}

		public static string DriversFolder
		{
			// Stays null until a caller assigns a folder.
			get { return _driversFolder; }
			set { _driversFolder = value; }
		}

		public const int SystemTimeout = 120;
	}
	#endregion
}
