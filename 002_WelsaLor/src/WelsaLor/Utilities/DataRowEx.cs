/*
 * Wraps a DataRow so that database nulls read as null, 0 or an empty string.
 */
using System;
using System.Data;

namespace WelsaLor.Utilities
{
    public class DataRowEx
    {
        private DataRow dr;

        public DataRowEx(DataRow dr)
        {
            this.dr = dr;
        }

        /// <summary>
        /// Also returns null when no row was given; the typed getters below read the row directly.
        /// </summary>
        public object this[String index]
        {
            get
            {
                if (dr == null)
                    return null;
                
                object ret = dr[index];
                return (ret is DBNull) ? null : ret;
            }
        }

        public bool HasColumn(String column)
        {
            return dr.Table.Columns.Contains(column);
        }

        public long ToLong(String index)
        {
            object ret = dr[index];
            // The unboxing cast needs the column to hold exactly a long; the int and string
            // getters below have the same need.
            return (ret is DBNull) ? 0 : (long)ret;
        }

        public int ToInt(String index)
        {
            object ret = dr[index];
            return (ret is DBNull) ? 0 : (int)ret;
        }


        public string ToString(String index)
        {
            object ret = dr[index];
            return (ret is DBNull) ? string.Empty : (string)ret;
        }
        

    }
}
