/*
 * Serializable holder of a file path, FileMode and FileAccess. The properties only store what
 * callers set, with no validation.
 */
using System;

namespace MsrLib
{
	[Serializable]
	public sealed class OpenFileParameters
	{
		private string _path;
		public string Path { get { return this._path; } set { _path = value; } }
		public System.IO.FileMode Mode { get { return _mode; } set { _mode = value; } }
		System.IO.FileMode _mode;
		public System.IO.FileAccess Access { get { return _access; } set { _access = value; } }
		System.IO.FileAccess _access;
    }
}
