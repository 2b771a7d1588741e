using System;
using System.Data.SqlClient;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    /// <summary>
    /// An open reader together with the command that produced it; disposing it closes both.
    /// </summary>
    public sealed class DataReaderInfo : IDisposable
    {
        public DataReaderInfo(SqlCommand command, SqlDataReader reader)
        {
            Command = command;
            Reader = reader;
        }

        public SqlCommand Command { get; private set; }

        public SqlDataReader Reader { get; private set; }

        public void Dispose()
        {
            if (Reader != null)
            {
                Reader.Dispose();
                Reader = null;
            }
            if (Command != null)
            {
                Command.Parameters.Clear();
                Command.Dispose();
                Command = null;
            }
        }
    }
}
