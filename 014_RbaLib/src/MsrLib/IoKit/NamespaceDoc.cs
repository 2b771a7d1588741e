/*
 * Empty internal class in the MsrLib.IoKit namespace, with no members.
 */
namespace MsrLib.IoKit
{
    class NamespaceDoc
    {
    }
}
