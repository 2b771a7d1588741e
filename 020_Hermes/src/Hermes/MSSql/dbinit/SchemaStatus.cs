/*
 * Outcome of GetSchemaStatus comparing stored and expected schema versions.
 */
namespace Hermes.MSSql.dbinit
{
    public enum SchemaStatus
    {
        NotInstalled,
        OldVersion,
        CurrentVersion,
        FutureVersion,
    }
}
