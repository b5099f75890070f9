/*
 * Builds in code a DataSet with one table, EventSource, whose columns the typed EventSourceRow
 * properties read and write by name. The table overrides GetRowType and NewRowFromBuilder so that
 * NewRow creates EventSourceRow objects; without them the cast in NewEventSourceRow would fail.
 * Rows from NewEventSourceRow stay detached until AddEventSourceRow adds them.
 */
using System;
using System.Data;

namespace CMLWindowsServiceConfig
{
    /// <summary>
    /// Typed DataSet of the event source list that frmMain shows.
    /// </summary>
    public class DSEventSource : DataSet
    {
        public DSEventSource()
        {
            DataSetName = "DSEventSource";
            // The table is created before it is added, so the EventSource property is never null
            // once the constructor returns.
            EventSource = new EventSourceDataTable();
            Tables.Add(EventSource);
        }

        public EventSourceDataTable EventSource { get; private set; }

        public class EventSourceDataTable : DataTable
        {
            public EventSourceDataTable() : base("EventSource")
            {
                // Every column here allows DBNull, but most getters below cast directly, so
                // reading a null field throws InvalidCastException.
                Columns.Add("EventSourceId", typeof(int)).AllowDBNull = true;
                Columns.Add("Enabled", typeof(bool));
                Columns.Add("EventSourceTypeName", typeof(string));
                Columns.Add("EventSourceTypeGuid", typeof(Guid));
                Columns.Add("Title", typeof(string));
                Columns.Add("Description", typeof(string));
                Columns.Add("Params", typeof(string));
            }

            public EventSourceRow NewEventSourceRow()
            {
                return (EventSourceRow)NewRow();
            }

            public void AddEventSourceRow(EventSourceRow row)
            {
                Rows.Add(row);
            }

            /// <summary>
            /// Tells DataTable which row class it holds, for code that asks the table for its row
            /// type.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(EventSourceRow);
            }

            /// <summary>
            /// Called by NewRow; this is what makes every row of this table an EventSourceRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new EventSourceRow(builder);
            }
        }

        public class EventSourceRow : DataRow
        {
            internal EventSourceRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int EventSourceId
            {
                // Throws on a null id; check IsEventSourceIdNull before reading.
                get { return (int)this["EventSourceId"]; }
                set { this["EventSourceId"] = value; }
            }

            public bool IsEventSourceIdNull()
            {
                return IsNull("EventSourceId");
            }

            public bool Enabled
            {
                get { return (bool)this["Enabled"]; }
                set { this["Enabled"] = value; }
            }

            public string EventSourceTypeName
            {
                get { return (string)this["EventSourceTypeName"]; }
                set { this["EventSourceTypeName"] = value; }
            }

            public Guid EventSourceTypeGuid
            {
                get { return (Guid)this["EventSourceTypeGuid"]; }
                set { this["EventSourceTypeGuid"] = value; }
            }

            public string Title
            {
                get { return (string)this["Title"]; }
                set { this["Title"] = value; }
            }

            public string Description
            {
                // Unlike the other getters, this one returns null for DBNull instead of throwing.
                get { return this["Description"] as string; }
                set { this["Description"] = value; }
            }

            public string Params
            {
                get { return (string)this["Params"]; }
                set { this["Params"] = value; }
            }
        }
    }
}
