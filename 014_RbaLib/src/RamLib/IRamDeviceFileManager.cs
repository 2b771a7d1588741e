using System;
using System.Collections.Generic;
using MsrLib.Logging;
using static RamLib.RamMsrDevice;

namespace RamLib
{
	/// <summary>
	/// What RamFileManager needs of the terminal to move update files onto it: the firmware's
	/// abilities, the CFS download session and file writes, and a status line on the display.
	/// </summary>
	internal interface IRamDeviceFileManager
	{
		Compatibility CompatibilityMode { get; }

		void OpenSession();

		void CloseSession();

		void CommitSession();

		Dictionary<string, string> ListConfigFilesTetra();

		bool WriteTetraConfigFile(string path, string name, int chunkSize, long length, Action reportStartOverride, Action<long> reportProgressOverride);

		bool WriteTetraConfigFile(string name, int chunkSize, byte[] contents, Action reportStartOverride, Action<long> reportProgressOverride);

		bool WriteFile(string path, byte[] data, bool deleteIfExists, Action reportStart, Action<long> reportProgress, Action reportFinish);

		void DisplayText(ushort row, string text);

		void Log(MsrLogLevel logLevel, string message);

		void Log(MsrLogLevel logLevel, string message, params object[] args);
	}
}
