/*
 * Converts between ints and fixed-width ASCII decimal digits as used in the pump packets.
 */
namespace Telrovik.Models.Pump
{
    public static class AztHelper
    {
        public static int Int2Ascii(byte[] buffer, int offset, int value, int length)
        {
            int d;
            // d is the place value of the leftmost digit; any length above 9 uses 10^9.
            switch (length)
            {
                case 1: d = 1; break;
                case 2: d = 10; break;
                case 3: d = 100; break;
                case 4: d = 1000; break;
                case 5: d = 10000; break;
                case 6: d = 100000; break;
                case 7: d = 1000000; break;
                case 8: d = 10000000; break;
                case 9: d = 100000000; break;
                default: d = 1000000000; break;
            }

            // One digit is written per place, most significant first; e.g. value 42 with length 3
            // writes "042" and returns offset+3.
            do
            {
                var t = value / d;
                buffer[offset++] = (byte)(t + '0');
                value -= t * d;
                d /= 10;
                length--;
            } while (length > 0);

            return offset;
        }

        public static long AztParse(byte[] buffer, int offset, int length)
        {
            long an = 0;
            // Digits are read most significant first, so "0042" gives 42.
            for (var k = 0; k < length; k++)
            {
                an *= 10;
                an += buffer[k + offset] - '0';
            }
            return an;
        }
    }
}
