/*
 * Sends one event source config to the ModifyEventSource stored procedure, where the operation
 * code picks add (1), change (2) or delete (3). The type id comes from the separate
 * EventSourceType argument, and the config's own ToString text is stored as its parameters.
 */
using System.Data;
using System.Data.OleDb;
using AndromedaEventSourceConfig;

namespace CMLWindowsServiceConfig
{
    /// <summary>
    /// Writes event source configs to the centre's database through the shared connection of
    /// AndromedaDBCon. Database errors reach the caller.
    /// </summary>
    public static class DBWorker
    {
        /// <summary>
        /// Добавляет (1), изменяет (2) или удаляет (3) источник событий
        /// </summary>
        public static void ModifyEventSourceConfig(EventSourceConfig config, int operation, EventSourceType eventSourceType)
        {
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();

            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "[dbo].[ModifyEventSource]";

                // OLE DB binds stored procedure parameters by position, not by name, so this order
                // has to match the procedure's parameter list.
                command.Parameters.AddWithValue("EventSourceId", config.EventSourceId);
                command.Parameters.AddWithValue("EventSourceTypeId", eventSourceType.Id);
                command.Parameters.AddWithValue("Name", config.Name);
                command.Parameters.AddWithValue("Description", config.Description);
                command.Parameters.AddWithValue("Enabled", config.Enabled);
                command.Parameters.AddWithValue("Params", config.ToString());
                command.Parameters.AddWithValue("Operation", operation);

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                command.ExecuteNonQuery();
                // The shared connection is closed after every call, so the next caller finds it
                // closed and reopens it.
                conn.Close();
            }
        }
    }
}
