/*
 * Holds a target name, a source path, a file type and a size, all set by the constructor and
 * read-only outside the class.
 */
using RamLib.FileOperations;

namespace RamLib
{
	internal class FileOperation
	{
		public FileOperation(string targetName, string sourcePath, FileType fileType, long size)
		{
			TargetName = targetName;
			SourcePath = sourcePath;
			FileType = fileType;
			Size = size;
		}

		public string TargetName { get; private set; }

		public FileType FileType { get; private set; }

		public string SourcePath { get; private set; }

		public long Size { get; private set; }
	}
}
