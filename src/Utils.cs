/*
 * Frames and checks packets for a byte protocol. A reflected CRC-16 (polynomial 0xA001, seed
 * 0xC181) runs over every byte except the last two, preencheCRC stores it in those two bytes low
 * byte first, and comparaCRC recomputes it to validate a received buffer. toInt and toByte move
 * 32-bit values little-endian at a given position.
 */
using System.Windows.Forms;

namespace SW_MOTE
{
    public class Utils
    {
        public const int ID = 0;
        public const int CMD = 2;
        public const int FREQ_LSB = 3;
        public const int POT_LSB = 7;
        public const int STATUS_LEITURA = 11;
        public const int VALOR_AD = 3;
        public const int CALIB_FREQ = 3;
        public const int COEF_ANG = 4;
        public const int COEF_LIN = 6;
        public const int CALIB_STATUS = 10;
        public const int FREQ_460 = 0;
        public const int FREQ_900 = 1;
        public const int ATENUADOR = 3;
        public const int OFFSET_POTENCIA = 3;
        public const int SET_ID = 3;
        public const int P_ATENUADOR = 3;
        public const int P_POTENCIA = 4;
        public const int P_FREQ460 = 5;
        public const int P_FREQ900 = 7;
        public const int P_FW = 9;
        public const int FREQ_OFFSET = 4;

        public static int calculaCRC(ref byte[] buffer)
        {
            // The last two bytes are left out because they hold the CRC itself.
            return calculaCRC(ref buffer, 0, buffer.Length - 2);
        }

        public static int calculaCRC(ref byte[] buffer , int offset , int size)
        {
            int polynomio = 0xA001;
            int crc = 0xC181;
            byte Temp;
            // size is an end index, not a count: with offset 2 and size 6, bytes 2 to 5 are
            // processed.
            for (int n = offset; n < size; n++)
            {
                crc = crc ^ (buffer[n] & 0xFF);
                for (int x = 0; x < 8; x++)
                {
                    // Keep the low bit before shifting; if it was set, the polynomial is XORed in.
                    Temp = (byte)((crc % 256) & 0xFF); 
                    crc = crc >> 1;
                    if ((Temp & 0x01) == 0x01) crc = crc ^ polynomio;
                }
            }
            return crc;
        }

        //adiciona o CRC no fim do buffer
        public static void preencheCRC(ref byte[] buffer)
        {
            int calc = calculaCRC(ref buffer);
            buffer[buffer.Length - 1] = (byte)((calc >> 8) & 0xFF);
            buffer[buffer.Length - 2] = (byte)(calc & 0xFF);
        }

        public static bool comparaCRC(ref byte[] buffer)
        {
            if (buffer.Length < 3) return false;
            // The stored CRC is read low byte first, matching the order preencheCRC writes it.
            int crcdado = ((buffer[buffer.Length - 2] & 0xFF) | ((buffer[buffer.Length - 1]  & 0xFF) << 8)) & 0xFFFF;
            int crccal = calculaCRC(ref buffer);
            if (crccal == crcdado) return true;
            return false;
        }
        //a partir de um byte x[i0 .. i0 + 4] extrai um int

        public static int toInt(ref byte[] dados , int pos)
        {
            // Needs at least one byte after the four read: with length 8, pos 4 returns -1.
            if (pos + 4 >= dados.Length) return -1;
            int val = 0;
            for (int i = 0; i < 4; i++)
            {
                val |= (dados[pos + i] & 0xFF) << (8 * i);
            }
            return val;
        }

        public static void toByte(ref byte[] dados , int valor , int pos)
        {
            // Same bound as toInt; a position out of range writes nothing.
            if (pos + 4 >= dados.Length) return;
            for (int i = 0; i < 4; i++)
            {
                dados[pos + i] = (byte)((valor >> (8 * i)) & 0xFF);
            }
        }
    }
}
