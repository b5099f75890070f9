/*
 * Encodes a length as one byte for 0..127, or as two bytes that hold 7 bits plus a flag bit in the
 * first byte and the remaining bits in the second. The decoder reverses this encoding.
 */
using System;

namespace NORRALIN
{
    /// <summary>
    /// Класс преобразования длин массивов байт
    /// </summary>
    public static class CMLLengthProcessor
    {
        /// <summary>
        /// Преобразование длины массива при подготовке к отправке
        /// </summary>
        /// <param name="length">Длина массива</param>
        /// <returns>Преобразованная длина массива</returns>
        public static byte[] ProcessLengthForSending(int length)
        {
            // The cap keeps the second byte within 0..255: 32767 gives high=127, which becomes
            // 254+1=255.
            if (length > 32767) 
                throw new ArgumentOutOfRangeException("Длина массива данных", "Длина массива данных не должна превышать 32767!");

            byte low, high;

            // Worked example for 300: high=1 and low=44. Bit 7 of low is 0, so high becomes 2, and
            // low|128 gives 0xAC. The result is {0xAC,0x02}.
            if(length > 127) {
                high = (byte)(length / 256);
                low = (byte)(length - high * 256);
                high = (byte)((high << 1) + ((low >> 7) == 1 ? 1 : 0));
                low |= 128; 
                return new byte[2] { low, high };
            }
            return new byte[1] {(byte)length};
        }

        /// <summary>
        /// Восстановление длины массива после получения
        /// </summary>
        /// <param name="length">Массив байт с длиной массива байт</param>
        /// <returns>Преобразованная длина массива</returns>
        public static int ProcessLengthAfterReceive(byte[] length)
        {
            if (length.Length > 0)
            {
                if (length.Length == 2)
                {
                    // The flag bit is masked off and the second byte counts in units of 128:
                    // (0xAC&0x7F)+2*128 = 44+256 = 300.
                    return (length[0] & 0x7f) + length[1] * 128;
                }
                return length[0];
            }
            else
            {
                // An empty array returns -1 rather than a length.
                return -1;
            }            
        }
    }
}
