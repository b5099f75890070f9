/*
 * Turns each primitive value into its BitConverter bytes and then drops the zero bytes at the end
 * of that array, so a value takes only as many bytes as it needs. On a little-endian machine these
 * trailing bytes are the high-order ones, so small numbers shrink to one or two bytes. Every
 * overload runs the same three steps: get the bytes, find the last non-zero index, and copy up to
 * that index. A value whose bytes are all zero still comes back as one 0x00 byte, never as an
 * empty array. Readers of these fields pad them back to four bytes before decoding.
 */
using System;

namespace NORRALIN
{
    /// <summary>
    /// Обертка класса BitConverter от Microsoft .NET 
    /// </summary>
    public static class CMLByteConverter
    {	
        /// <summary>
        /// Преобразование Булевого типа в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(bool value)
        {
            // For bool, BitConverter gives one byte, so true yields {0x01} and false reaches the
            // all-zero case below.
            byte[] input = BitConverter.GetBytes(value);
            // The scan starts at the last byte and moves toward index 0, stopping at the first
            // non-zero byte, so last ends as the highest index worth keeping.
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            // If no byte is non-zero, last falls to -1. Returning a single zero byte keeps the
            // field at least one byte long, so a length prefix of 0 is never produced.
            if (last == -1)
                return new byte[1] { 0x00 };
            // The result keeps indexes 0..last in their original order. The copy loop runs
            // downward, but each byte lands at its own index, so the order of the loop does not
            // matter.
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование символьного типа в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(char value)
        {
            // A char gives two bytes. For 'A' (0x41) these are {0x41,0x00}, trimmed to {0x41}.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование типа с плавающей точкой в двойную точность в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(double value)
        {
            // Zero bytes are trimmed only from the end, and for a double the last byte holds the
            // sign and exponent. 1.0 is {00,00,00,00,00,00,F0,3F} on little-endian, so all eight
            // bytes stay. Only +0.0 shrinks, to {0x00}.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование типа с плавающей точкой в одинарную точность в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(float value)
        {
            // Same trimming as for double over four bytes. -0.0f is {00,00,00,80} and keeps all
            // four bytes, because only +0.0f is all zero.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого числа типа int в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(int value)
        {
            // Worked example: 300 gives {0x2C,0x01,0x00,0x00}. The scan stops at index 1, so the
            // result is {0x2C,0x01}. Any negative int has its top byte set and keeps all four
            // bytes, for example -1 gives {FF,FF,FF,FF}.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого числа типа long в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(long value)
        {
            // For long, eight bytes are scanned. A value such as 0x100000000 keeps five bytes,
            // which is more than the four-byte decoding used elsewhere reads.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого числа типа short в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(short value)
        {
            // A short gives two bytes. 0x00FF becomes {0xFF}, and negative values keep both bytes.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого положительного числа типа uint в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(uint value)
        {
            // uint is the overload PANEL_EVENT uses for its fields. A value of 5 becomes {0x05},
            // and 0x01000000 keeps all four bytes.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого положительного числа типа ulong в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(ulong value)
        {
            // ulong is handled like long, with up to eight bytes kept.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

        /// <summary>
        /// Преобразование целого положительного числа типа ushort в массив байт без ведущих нулей
        /// </summary>
        /// <param name="value">Преобразуемое значение</param>
        /// <returns>Массив байт без ведущих нулей</returns>
        public static byte[] GetBytes(ushort value)
        {
            // ushort is handled like short: 0x0100 becomes {0x00,0x01}, because its zero byte
            // comes first and is not at the end.
            byte[] input = BitConverter.GetBytes(value);
            int last = input.Length - 1;
            for (; last >= 0; last--)
            {
                if (input[last] != 0)
                {
                    break;
                }
            }
            if (last == -1)
                return new byte[1] { 0x00 };
            byte[] result = new byte[last + 1];
            for (int i = last; i >= 0; i--)
            {
                result[i] = input[i];
            }
            return result;
        }

    }
}
