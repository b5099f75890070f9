/*
 * Decodes a notification packet. Any input whose length is not 32 gives an instance with only
 * ErrorState set to true. A 32-byte input yields five 32-bit integers read from offsets 12, 16,
 * 20, 24 and 28, and its first 12 bytes are not read.
 */
using System;

namespace QuariRo.Jupiter.Common
{
    /// <summary>
    /// Контракт на пакет с оповещением ПО "Менеджер Событий"
    /// </summary>
    public class EventManagerNotification
    {
        /// <summary>
        /// Описывает тип запроса: TakeProtection, CreateNewTask и т.п.
        /// </summary>
        public const int TakeProtectionCommandType = 1;

        public const int RemoveProtectionCommandType = 2;

        public const int CommandRequestDataType = 70;

        public int DataType { get; set; }

        public int InstanceIndex { get; set; }

        public int CommandType { get; set; }

        /// <summary>
        /// Номер объекта
        /// </summary>
        public int ObjectId { get; set; }

        /// <summary>
        /// Номер раздела
        /// </summary>
        public int PartNumber { get; set; }

        public bool ErrorState { get; set; }

        public static EventManagerNotification Parse(byte[] input)
        {
            var packet = new EventManagerNotification();
            if (input.Length != 32)
            {
                packet.ErrorState = true;
                return packet;
            }

            packet.ErrorState = false;

            packet.DataType = ExtractAsInt(input, 12);
            packet.InstanceIndex = ExtractAsInt(input, 16);
            packet.CommandType = ExtractAsInt(input, 20);
            packet.ObjectId = ExtractAsInt(input, 24);
            packet.PartNumber = ExtractAsInt(input, 28);
            
            return packet;
        }

        public static int ExtractAsInt(byte[] input, int startIndex)
        {
            var tmpArr = new byte[4];
            Array.Copy(input, startIndex, tmpArr, 0, 4);

            // Bytes are taken low byte first: 01 02 00 00 gives 1 + 2*256 = 513. FF FF FF FF gives
            // -1, because the top byte shifted by 24 lands in the sign bit. Array.Copy throws
            // unless four bytes exist from startIndex.
            return tmpArr[0] + (tmpArr[1] << 8) + (tmpArr[2] << 16) + (tmpArr[3] << 24);
        }
    }
}
