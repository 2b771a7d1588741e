/*
 * Collects SQL Server parameters in a dictionary keyed by parameter name, where each value is
 * either a ready SqlParameter or a plain value. ToArray turns every entry into a SqlParameter, and
 * the implicit conversion lets the table be passed wherever a SqlParameter[] is expected.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace ZENLEVIO.DorneMex.Common.SqlServer
{
    public class SqlParameterHashTable : Dictionary<string, object>
    {
        public void Add(SqlParameter param)
        {
            // Dictionary.Add throws ArgumentException when a parameter with the same name is
            // already present.
            this.Add(param.ParameterName, param);
        }

        public SqlParameter[] ToArray()
        {
            var result = new SqlParameter[this.Count];
            Int32 i = 0;
            foreach (KeyValuePair<string, object> kvpair in this)
            {
                SqlParameter param;
                if (kvpair.Value is SqlParameter)
                {
                    param = (SqlParameter)kvpair.Value;
                }
                else
                {
                    // A null plain value becomes DBNull.Value, so the parameter is sent as SQL
                    // NULL rather than being left without a value.
                    param = new SqlParameter(kvpair.Key, kvpair.Value ?? DBNull.Value);
                }
                result[i++] = param;
            }
            return result;
        }

        public static implicit operator SqlParameter[] (SqlParameterHashTable ht)
        {
            if (ht == null)
            {
                // Converting a null table yields an empty array, so callers can pass null where no
                // parameters are needed.
                return new SqlParameter[0];
            }
            else
            {
                return ht.ToArray();
            }
        }
    }   // end of SqlParameterHashTable
}
