namespace QuariRo.Jupiter.Protocol.Cryptography
{
    using System;

    /// <summary>
    /// CRC-16 with initial value 0xFFFF and reflected polynomial 0xA001 (the Modbus variant).
    /// </summary>
    public class CRCHelper
    {
        public static byte[] Compute(byte[] source)
        {
            ushort num = ushort.MaxValue;
            for (int i = 0; i < source.Length; i++)
            {
                num = (ushort) (num ^ source[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((num & 1) != 0)
                    {
                        num = (ushort) ((num >> 1) ^ 0xa001);
                    }
                    else
                    {
                        num = (ushort) (num >> 1);
                    }
                }
            }
            // Swaps the two bytes before conversion. BitConverter follows machine endianness, so
            // on little-endian hosts the original high byte comes first.
            num = (ushort) ((num >> 8) ^ (num << 8));
            return BitConverter.GetBytes(num);
        }
    }
}
