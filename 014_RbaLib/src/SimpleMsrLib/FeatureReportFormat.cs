namespace SimpleMsrLib
{
	/// <summary>
	/// How the reply to a command is read: the fields of a read command, the status of a set
	/// command, or the raw text (firmware version).
	/// </summary>
	internal enum FeatureReportFormat
	{
		ReadFeature,
		SetFeature,
		RawString,
	}
}
