/*
 * Plain holder for schema and procedure version numbers plus created and updated times.
 */
using System;

namespace Hermes.MSSql.dbinit
{
    public class HermesSchemaInfo
    {
        public int SchemaVersion;
        public int ProcsVersion;
        public DateTime Created;
        public DateTime Updated;
    }
}
