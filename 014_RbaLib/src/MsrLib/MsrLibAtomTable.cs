/*
 * Holds the single atom table shared library-wide, built once.
 */
namespace MsrLib
{
    internal static class MsrLibAtomTable
    {
        public static readonly AtomTable GlobalAtomTable = new AtomTable(1, 65536);
    }
}
