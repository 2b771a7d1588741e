/*
 * Console control event codes as unsigned values; 3 and 4 are unused.
 */
using System.Security.Permissions;

namespace FigaroService
{
	public enum ConsoleEventType : uint
	{
		ControlC = 0,
		ControlBreak = 1,
		CloseButton = 2,
		Logoff = 5,
		Shutdown = 6
	}
}
