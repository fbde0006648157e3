using System;
using System.Data.SqlClient;

namespace Backoffice.Connector.Configuration.App.DatabaseUpdates
{
    /// <summary>
    /// Reads a column of the current row by its name.
    /// </summary>
    public static class SqlDataReaderExtensions
    {
        public static int GetOrdinalInt32(this SqlDataReader reader, string name)
        {
            return reader.GetInt32(reader.GetOrdinal(name));
        }

        public static DateTime GetOrdinalDateTime(this SqlDataReader reader, string name)
        {
            return reader.GetDateTime(reader.GetOrdinal(name));
        }
    }
}
