/*
 * Hands out one OleDbConnection per managed thread, all built from the connection string that
 * AndromedaIniFile.Instance assembles from the ini settings. The singleton creates its list when
 * the type is initialized, so an ini or path failure surfaces as an exception on the first access
 * to Instance. The list, a SynchronizedCollection, looks for an entry with the calling thread's id
 * under SyncRoot and, if none matches, creates and stores a new one. Connections are created but
 * not opened here. The finalizer closes and disposes every stored connection.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Reflection;
using System.Threading;

namespace AndromedaEventSourceConfig
{
  
    public sealed class AndromedaDBCon
    {
        #region Init
        /// <summary>
        /// Built by the static initializer; if GetDBConnectionString throws inside the constructor,
        /// reading Instance throws a TypeInitializationException instead of returning.
        /// </summary>
        static AndromedaDBCon m_instance = new AndromedaDBCon(); //синглетон
        AndConnectionList m_list;


        public static AndromedaDBCon Instance //статик-синглетон
        {
            get { return m_instance; }
        }
      
        NLog.Logger logger = NLog.LogManager.GetLogger(System.IO.Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));

        private AndromedaDBCon()//private защищает от создания объекта этого класса вне этого класса

        {
            m_list = new AndConnectionList(AndromedaIniFile.Instance.GetDBConnectionString());
        }
        #endregion
        #region Несколько connection на одной БД

        /// <summary>
        /// Pairs a connection with the managed id of the thread that created it, which is the key
        /// GetConnection searches on.
        /// </summary>
        private class AndConnection
        {
            int m_threadId;
            OleDbConnection m_con;

            public OleDbConnection Connection
            {
                get { return m_con; }
            }
            public int ThreadId
            {
                get { return m_threadId; }
            }

            public AndConnection(string ConnectionString)
            {
                m_threadId = Thread.CurrentThread.ManagedThreadId;// запоминаем id текущего потока

                m_con = new OleDbConnection(ConnectionString);// Задаем строку подключения // соединение с БД

            }
        }
        /// <summary>
        /// Each entry belongs to one thread; the list only grows during normal use, one entry per
        /// distinct thread that has asked for a connection.
        /// </summary>
        private class AndConnectionList : SynchronizedCollection<AndConnection>
        {
            string m_connectionString = String.Empty;
            NLog.Logger logger = NLog.LogManager.GetLogger(System.IO.Path.GetFileNameWithoutExtension(
                Assembly.GetEntryAssembly().Location));

            public AndConnectionList(string ConnectionString)
            {
                if (String.IsNullOrEmpty(ConnectionString))
                {
                    throw new System.ArgumentOutOfRangeException("Строка подключения не должна быть пустой!");
                }
                m_connectionString = ConnectionString;
            }
            public OleDbConnection GetConnection()
            {
                // Read before taking the lock so the comparison below uses the caller's id, not
                // anything shared.
                int threadid = Thread.CurrentThread.ManagedThreadId;

                lock (SyncRoot)
                {// без него не работает, если из разных потоков к одному соединению обратиться
                    try
                    {
                        // Linear scan over all entries; null slots, which the finalizer leaves
                        // behind while clearing, are skipped.
                        if (Items != null)
                            foreach (AndConnection i in Items)
                                if (i != null)
                                    if (i.ThreadId == threadid) //если у текущего соединения id совпадает с id текущего потока, то возвращаем это соединение
                                        return i.Connection;
                        // No entry for this thread yet, so a new connection is created on this
                        // thread and appended.
                        Items.Add(new AndConnection(m_connectionString));
                        // Because the append happened under the same lock, the new entry is
                        // guaranteed to be the last one.
                        return Items[Items.Count - 1].Connection;
                    }
                    catch (Exception ex)
                    {
                        // Any failure is logged and handed on to the caller.
                        logger.Error(ex.ToString());
                        throw;
                    }
                }
            }

            /// <summary>
            /// Runs on the garbage collector's finalizer thread, so it takes the same SyncRoot lock
            /// as GetConnection.
            /// </summary>
            ~AndConnectionList()
            {
                int i;
                lock (SyncRoot)
                {// без него не работает, если из разных потоков к одному соединению обратиться
                    if (Items != null)
                    {
                        for (i = 0; i < Items.Count; i++)
                        {
                            // A failure closing one connection is swallowed so the remaining
                            // connections are still closed and disposed.
                            try
                            {
                                this[i].Connection.Close();
                                this[i].Connection.Dispose();
                                this[i] = null;// Очищаем список

                            }
                            catch { }
                        }
                        Items.Clear();
                    }
                }
            }
        }

        #endregion
        #region Работа с БД    
        /// <summary>
        /// Called from any thread; each thread keeps getting back the same connection object on
        /// later calls.
        /// </summary>
        public OleDbConnection GetConnection() //возвращаем подключение для текущего потока
        {
            if (m_list == null)
            {
                throw new System.Exception("Не удалось установить соединение с БД");
            }
            return m_list.GetConnection();
      
        }
        #endregion
    }
}
