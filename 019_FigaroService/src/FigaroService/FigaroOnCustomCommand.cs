namespace FigaroService
{
	/// <summary>
	/// Custom commands the service control manager may send to the service (sc control FigaroSvc
	/// &lt;code&gt;). Windows only passes codes 128 to 255 to OnCustomCommand.
	/// </summary>
	public enum FigaroOnCustomCommand
	{
		OfflineReplay = 128,
		OfflineDeclineReplay = 129,
		CrashTest = 130
	}
}
