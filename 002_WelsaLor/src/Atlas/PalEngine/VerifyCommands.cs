/*
 * Defines the verification commands used as the command type of verify.dat manifests: a file
 * checksum check, a version check and a configuration key check. Each carries its expected value
 * and reports its CommandClass. ToString renders the command keyword followed by the fields,
 * separated by spaces.
 */
using System;

namespace Atlas.PalEngine
{

	public class VerifyFileCommand : VerifyCommandBase
	{
		public const string Command = "verifyfile";
		
		public override CommandClass CommandClass { get { return CommandClass.ValidateFile; } }

		private string _localName;
		public string LocalName { get { return _localName; } 
				 // Stored upper-cased using the current culture, so later reads and ToString see
				 // the upper-case form; assigning null throws.
				 set { _localName = value.ToUpper(); } }
		private string _expectedChecksum;
		public string ExpectedChecksum { get { return _expectedChecksum; } 
						set { _expectedChecksum = value; } }

		public override string ToString()
		{
			return String.Format("{0} {1} {2}", Command, LocalName, ExpectedChecksum);
		}
	}

	public class VerifyVersionCommand : VerifyCommandBase
	{
		public const string Command = "verifyversion";
		
		public override CommandClass CommandClass { get { return CommandClass.ValidateVersion; } }

		private string _expectedVersion;
		public string ExpectedVersion { get { return _expectedVersion; } 
						set { _expectedVersion = value; } }

		public override string ToString()
		{
			return String.Format("{0} {1}", Command, ExpectedVersion);
		}
	}

	public class VerifyConfigCommand : VerifyCommandBase 
	{
		public const string Command = "verifyconfig";
		
		public override CommandClass CommandClass { get { return CommandClass.ValidateConfig; } }

		private string _key;
		public string Key { get { return _key; } 
				 set { _key = value; } }
		private string _expectedvalue;
		public string ExpectedValue { get { return _expectedvalue; } 
						set { _expectedvalue = value; } }

		public override string ToString()
		{
			return String.Format("{0} {1} {2}", Command, Key, ExpectedValue);
		}
	}

	/// <summary>
	/// Shared base type for the three verification commands, and the element type PalProfileEngine
	/// uses for parsed verify.dat manifests.
	/// </summary>
	public abstract class VerifyCommandBase : CommandBase
	{
	}
}
