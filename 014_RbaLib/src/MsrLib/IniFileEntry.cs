/*
 * Plain record of one parsed INI line: its type, section, source line, and key and value with
 * columns.
 */
namespace MsrLib
{
	class IniFileEntry
	{
		public IniEntryType EntryType;
		public string SectionClass;
		public string SectionName;
		public int LineNumber;
		public string RawLine;
		public string Key;
		public int KeyColumn;
		public string Value;
		public int ValueColumn;
	}
}
