/*
 * Reads event source configurations from the database by running a stored procedure and turning
 * each returned row into an EventSourceConfig. The public method fixes the procedure and the CML
 * type, while the internal one takes both, so one reader loop can serve any source type. Columns
 * are read by position: id, name, nullable description, enabled flag, parameter string.
 */
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.OleDb;

namespace AndromedaEventSourceConfig
{
    public static class AndromedaEventSourceConfigFetcher
    {
        /// <summary>
        /// Возвращает список конфигураций источников событий.
        /// </summary>
        /// <returns>список конфигураций источников событий.</returns>
        public static List<EventSourceConfig> GetConfigFromDB()
        {
            return GetConfigFromDB("[dbo].[GetCMLEventSources]", EventSourceType.CmlEventSourceType);
        }

        /// <summary>
        /// Event sources of one type, read by the procedure that lists them.
        /// </summary>
        internal static List<EventSourceConfig> GetConfigFromDB(string commandText, EventSourceType eventSourceType)
        {
            var configList = new List<EventSourceConfig>();
            var con = AndromedaDBCon.Instance.GetConnection();
            using (OleDbCommand command = con.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = commandText;
                // The connection may already be open, so it is opened only when needed.
                if (con.State != ConnectionState.Open)
                {
                    con.Open();
                }
                // CloseConnection closes the connection when the reader is disposed, even if
                // building a row throws.
                using (var reader = command.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    while (reader.Read())
                    {
                        // Description может быть NULL
                        configList.Add(EventSourceConfig.CreateFromDB(reader.GetInt32(0), reader.GetString(1), (reader.IsDBNull(2) ? string.Empty : reader.GetString(2)), reader.GetBoolean(3), reader.GetString(4), eventSourceType));
                    }
                }
                con.Close();
            }
            // A procedure that returns no rows gives an empty list, not null.
            return configList;
        }
    }
}
