/*
 * Holds one script step as a command string plus a duration in milliseconds; subclasses can
 * override CanSelfExecute and SelfExecute, which default to false, to run themselves.
 */
namespace RbaLib
{
	internal class CpxScriptCommand
	{
		public int Duration; // ms
		public string Command;

		public CpxScriptCommand() { }
		public CpxScriptCommand(string command) : this(0, command) { }
		public CpxScriptCommand(string command, int duration) { Duration = duration; Command = command; }
		public CpxScriptCommand(int duration, string command) { Duration = duration; Command = command; }

		internal virtual bool CanSelfExecute { get { return false; } }
		internal virtual bool SelfExecute(CpxMsrDevice.IScriptCommandApi api) { return false; }
	}
}
