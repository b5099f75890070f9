/*
 * Helpers for reading tag-length-value blocks. A tag byte is followed by a one-byte length, or by
 * a two-byte length when the first length byte is above 127, and then by the data.
 */
namespace NORRALIN
{
    /// <summary>
    /// Класс помощник для работы с массивами байт
    /// </summary>
    public static class CMLByteProcessor
    {
        /// <summary>
        /// Определяет начало и длину блока данных пакета
        /// </summary>
        /// <param name="dataStart">Индекс начала блока данных</param>
        /// <param name="dataLength">Длина блока данных</param>
        /// <param name="input">Массив для извлечения</param>
        public static void GetDataStartAndLength(byte[] input, ref int dataStart, ref int dataLength)
        {
            // Index 0 is the packet tag. A length byte above 127 marks the two-byte form, for
            // example {0x85,0x02} gives 5+2*128=261, and the data then starts after three header
            // bytes.
            if (input[1] > 127)
            {
                dataStart = 3;
                dataLength = CMLLengthProcessor.ProcessLengthAfterReceive(new byte[2] { input[1], input[2] });
            }
            else
            {
                dataStart = 2;
                dataLength = input[1];
            }
        }

        /// <summary>
        /// Извлечение блока данных для тэга, находящегося в текушей позиции
        /// </summary>
        /// <param name="input">Массив со всеми данными</param>
        /// <param name="i">Индекс байта с тэгом</param>
        /// <param name="dataOffset">Смещение до следующего тэга</param>
        /// <returns>Извлеченный массив данных, дополненный нулями минимум до 4 байт</returns>
        public static byte[] ExtractBytes(byte[] input, int i, out int dataOffset)
        {
            int len = 0;
            int start = 0;
            len = input[i + 1] <= 127
                      ? input[i + 1]
                      : CMLLengthProcessor.ProcessLengthAfterReceive(new byte[2] {input[i + 1], input[i + 2]});
            start = i + (input[i + 1] > 127 ? 3 : 2);
            // The buffer is at least four bytes long, padded with zeros, so BitConverter.ToUInt32
            // can always read a trimmed field. Longer fields are copied in full.
            byte[] result = new byte[len <= 4 ? 4 : len];
            for (int j = start; j < start + len; j++)
            {
                result[j - start] = input[j];
            }
            // The offset covers the tag, the length bytes and the data, so adding it to i lands on
            // the next tag.
            dataOffset = len + (input[i + 1] > 127 ? 3 : 2);

            return result;
        }
    }
}
