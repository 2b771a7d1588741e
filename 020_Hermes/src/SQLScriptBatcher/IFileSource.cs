/*
 * Describes a named script source and opens a readable stream over it.
 */
using System.IO;

namespace SQLScriptBatcher
{
    interface IFileSource
    {
        string FullPath { get; }
        string PathName { get; }
        string Name { get; }
        Stream OpenFile();
    }
}
