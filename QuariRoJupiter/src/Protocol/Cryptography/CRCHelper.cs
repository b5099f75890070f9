/*
 * Computes a CRC-16 over the whole array with initial value 0xFFFF and reflected polynomial
 * 0xA001, the CRC-16/MODBUS parameters, and returns it as two bytes.
 */
namespace QuariRo.Jupiter.Protocol.Cryptography
{
    using System;

    public class CRCHelper
    {
        public static byte[] Compute(byte[] source)
        {
            ushort crc = ushort.MaxValue;
            for (int i = 0; i < source.Length; i++)
            {
                crc = (ushort) (crc ^ source[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (ushort) ((crc >> 1) ^ 0xa001);
                    }
                    else
                    {
                        crc = (ushort) (crc >> 1);
                    }
                }
            }
            // The high and low bytes are swapped before BitConverter lays them out in machine byte
            // order, so on a little-endian machine the high byte of the CRC comes first.
            crc = (ushort) ((crc >> 8) ^ (crc << 8));
            return BitConverter.GetBytes(crc);
        }
    }
}
