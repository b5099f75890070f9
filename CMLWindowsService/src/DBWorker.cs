/*
 * Wraps database stored procedures that check a transmitter against an object, register a
 * transmitter, fetch a queued CML command and resolve a split object's real number. Each method
 * fetches its connection from AndromedaDBCon.Instance, builds a stored-procedure command, opens
 * the connection only if it is not already open, executes and closes it, then reads the output
 * parameters. Object numbers arrive as uint and are sent as their decimal digits reread in base
 * 16. An output left null or DBNull leaves the method's default value in place.
 */
using System;
using System.Data.OleDb;
using System.Data;
using AndromedaEventSourceConfig;

namespace CMLWindowsService
{
    /// <summary>
    /// Holds no state of its own; each method asks AndromedaDBCon.Instance for a connection on
    /// every call.
    /// </summary>
    public static class DBWorker
    {
        /// <summary>
        /// Проверяет привязку объекта к Transmitter-у приемного центра
        /// </summary>
        /// <param name="ObjectNumber">
        /// Номер объекта
        /// </param>
        /// <param name="TransmitterId">
        /// Transmitter
        /// </param>
        /// <returns>
        /// -1 - в целом ошибка, 
        /// 0 - не привязан, 
        /// 1 - привязан, 
        /// 2 - transmitterId нет в списке станций работающих по cml
        /// </returns>
        public static int CheckDeviceTransmitter(uint ObjectNumber, string TransmitterId)
        {
            // int.MinValue is returned when the procedure leaves checkResult null or DBNull, so a
            // caller can tell it apart from the documented codes -1 to 2.
            int retVal = int.MinValue;
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();

            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "[dbo].[CheckObjectCMLTransmitterId]";

                // OleDb binds parameters by position, not by name, so they must be added in the
                // order the procedure declares them. The uint's decimal text is parsed as
                // hexadecimal: 1234 becomes 0x1234 = 4660; eight-digit values from 80000000 up
                // wrap to negative ints, and nine or more digits throw OverflowException.
                command.Parameters.AddWithValue(
                    "deviceObjectNumber", Convert.ToInt32(ObjectNumber.ToString(), 16));
                command.Parameters.AddWithValue(
                    "deviceTransmitterID", TransmitterId);

                // Выходной параметр
                command.Parameters.Add("checkResult", OleDbType.Integer);
                // Marked as output so the procedure's result can be read from the parameter after
                // execution.
                command.Parameters["checkResult"].Direction = ParameterDirection.Output;

                // Opening an already open OleDbConnection throws InvalidOperationException, so the
                // connection is opened only when it is not open.
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // Output parameter values are set once ExecuteNonQuery returns, so closing the
                // connection before reading them is fine. If execution throws, the exception
                // reaches the caller and this Close is skipped.
                command.ExecuteNonQuery();
                conn.Close();


                // Both null and DBNull are checked; the unboxing cast below expects the provider
                // to return an Int32.
                if (command.Parameters["checkResult"].Value != null && command.Parameters["checkResult"].Value != DBNull.Value)
                {
                    retVal = (int)command.Parameters["checkResult"].Value;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Проверяет наличие Transmitter-а transmitterId в БД Адромеда
        /// Проверка осуществляется на основе идентификатора объекта
        /// ObjectNumber и Transmitter-а, полученного с CML-сервера
        /// </summary>
        /// <param name="objectNumber">
        /// Номер объекта
        /// </param>
        /// <param name="transmitterId">
        /// Transmitter из сообщения от клиентского (подключаемого)
        /// устройства в хексах
        /// </param>
        /// <returns>
        /// -1 - в целом ошибка, 
        /// 0 - не привязан, 
        /// 1 - привязан
        /// </returns>
        public static int CheckObjectTransmitter(uint objectNumber, string transmitterId)
        {
            // Same sentinel as CheckDeviceTransmitter, but the documented codes here are only -1,
            // 0 and 1.
            int retVal = int.MinValue;
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();

            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                // Differs from CheckDeviceTransmitter only in the procedure called and its
                // parameter names; the hex conversion of the object number is the same.
                command.CommandText = "[dbo].[CheckObjectCMLTransmitterId2]";

                command.Parameters.AddWithValue(
                    "ObjectNumber", Convert.ToInt32(objectNumber.ToString(), 16));
                command.Parameters.AddWithValue(
                    "TransmitterID", transmitterId);

                // Выходной параметр
                command.Parameters.Add("checkResult", OleDbType.Integer);
                command.Parameters["checkResult"].Direction = ParameterDirection.Output;

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                command.ExecuteNonQuery();
                conn.Close();

                if (command.Parameters["checkResult"].Value != null && command.Parameters["checkResult"].Value != DBNull.Value)
                {
                    retVal = (int)command.Parameters["checkResult"].Value;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Регистрация Transmitter-а для объекта переданного
        /// Центра охраны
        /// </summary>
        /// <param name="ObjectNumber">
        /// Номер объекта
        /// </param>
        /// <param name="TransmitterId">
        /// Transmitter
        /// </param>
        public static void RegisterTransmitterID(uint ObjectNumber, string TransmitterId, 
            uint DeviceCSN, uint DeviceHWVersion, uint DeviceSWVersion)
        {
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();

            // -1 means not found; only a positive ID leads to the update, so 0 or a missing output
            // skips registration without any error.
            int ObjectID = -1;

            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "[dbo].[GetObjectIdByNumber]";

                command.Parameters.AddWithValue(
                    "objectNumber", Convert.ToInt32(ObjectNumber.ToString(), 16));

                // Выходной параметр
                command.Parameters.Add("ObjectId", OleDbType.Integer);
                command.Parameters["ObjectId"].Direction = ParameterDirection.Output;

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                // The connection stays open here because the same command runs a second procedure
                // below.
                command.ExecuteNonQuery();

                if (command.Parameters["ObjectId"].Value != null && command.Parameters["ObjectId"].Value != DBNull.Value)
                {
                    ObjectID = (int)command.Parameters["ObjectId"].Value;
                }

                if (ObjectID > 0)
                {
                    // The command object is reused: Clear drops the lookup's parameters, including
                    // the ObjectId output, and the update's inputs are then added in the
                    // procedure's positional order.
                    command.CommandText = "[dbo].[ModifyObjectTransmitter]";

                    command.Parameters.Clear();

                    command.Parameters.AddWithValue("ObjectID", ObjectID);
                    command.Parameters.AddWithValue("TransmitterID", TransmitterId);
                    command.Parameters.AddWithValue("DeviceCSN", DeviceCSN);
                    command.Parameters.AddWithValue("DeviceHWVersion", DeviceHWVersion);
                    command.Parameters.AddWithValue("DeviceSWVersion", DeviceSWVersion);

                    command.ExecuteNonQuery();
                }
            }

            // Closed only after the using block, once both procedures have run; an exception in
            // either of them skips this Close.
            conn.Close();
        }

        /// <summary>
        /// Получить из БД команду запрошенную клиентом CML, исходя из TransmitterID устройства
        /// Т.е. подключенное устройство после установки соединения с сервером CML, получачет из
        /// от сервера команду, которую необходимо выполнить
        /// </summary>
        public static void CMLCommandGetQueue(string TransmitterID, out int CMLCommandType, out int CMLCommandArg)
        {
            // Both outputs start at 0, and that is what the caller gets for any output the
            // procedure leaves null.
            CMLCommandType = CMLCommandArg = 0;
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();
            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "[dbo].[CMLCommandGetQueue]";

                // The transmitter ID is passed through unchanged, with no base-16 conversion.
                command.Parameters.AddWithValue(
                    "DeviceIDC", TransmitterID);

                // Выходной параметр
                command.Parameters.Add("CommandType", OleDbType.Integer);
                command.Parameters["CommandType"].Direction = ParameterDirection.Output;

                // Выходной параметр
                command.Parameters.Add("CommandIntArg1", OleDbType.Integer);
                command.Parameters["CommandIntArg1"].Direction = ParameterDirection.Output;

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                command.ExecuteNonQuery();
                conn.Close();

                if (command.Parameters["CommandType"].Value != null && command.Parameters["CommandType"].Value != DBNull.Value)
                {
                    CMLCommandType = (int)command.Parameters["CommandType"].Value;
                }

                if (command.Parameters["CommandIntArg1"].Value != null && command.Parameters["CommandIntArg1"].Value != DBNull.Value)
                {
                    CMLCommandArg = (int)command.Parameters["CommandIntArg1"].Value;
                }
            }
        }

        /// <summary>
        /// Получить настоящий идентификатор объекта ОН из сообщения
        /// CML-сервера, если информационный объект был объявлен, как
        /// cplit-объект
        /// </summary>
        /// <param name="ObjectNumber">
        /// Номер ОН
        /// </param>
        /// <param name="TransmitterID">
        /// Transmitter
        /// </param>
        /// <param name="TransObjNumber">
        /// Полученный от Transmitter-а объект
        /// </param>
        /// <param name="TransPartNumber">
        /// Полученная от Transmitter-а часть объекта
        /// </param>
        public static void GetObjectNumberAsPart(out int ObjectNumber, string TransmitterID,
            int TransObjNumber, int TransPartNumber)
        {
            // -1 is what the caller gets when the procedure returns no object number.
            ObjectNumber = -1;
            OleDbConnection conn = AndromedaDBCon.Instance.GetConnection();

            using (OleDbCommand command = conn.CreateCommand())
            {
                command.CommandType = CommandType.StoredProcedure;
                // Unlike the other procedures here, the output parameter is added first; since
                // binding is positional, it has to stay ahead of the inputs to match this
                // procedure's parameter list.
                command.CommandText = "[dbo].[GetObjectNumberAsPart]";

                // Выходной параметр
                command.Parameters.Add("ObjectNumber", OleDbType.Integer);
                command.Parameters["ObjectNumber"].Direction = ParameterDirection.Output;

                command.Parameters.AddWithValue("TransmitterID", TransmitterID);
                // The transmitter's object and part numbers are passed as plain ints, without the
                // hex reread applied to object numbers elsewhere.
                command.Parameters.AddWithValue("TransObjNumber", TransObjNumber);
                command.Parameters.AddWithValue("TransPartNumber", TransPartNumber);

                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                command.ExecuteNonQuery();
                conn.Close();

                if (command.Parameters["ObjectNumber"].Value != null && command.Parameters["ObjectNumber"].Value != DBNull.Value)
                {
                    ObjectNumber = (int)command.Parameters["ObjectNumber"].Value;
                }
            }
        }
    }
}
