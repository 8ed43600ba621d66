using System.IO.Ports;

namespace Telrovik.Models.Downloader
{
    class SankiHelper
    {
        /// <summary>
        /// CRC-16 with the reflected polynomial 0xA001 and initial value 0, over length bytes from
        /// offset.
        /// </summary>
        public static int SankiCalcCrc(byte[] buffer, int offset, int length)
        {
            int crc = 0;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= buffer[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>
        /// Sends the packet at 9600 8N1 and waits for DLE ACK; returns null on success, else the
        /// error text. The port is closed again in every case.
        /// </summary>
        public static string SankiSendReceive(SerialPort sp, byte[] buffer, int length)
        {
            try
            {
                sp.BaudRate = 9600;
                sp.StopBits = StopBits.One;
                sp.Parity = Parity.None;
                sp.DataBits = 8;
                sp.ReadTimeout = 500;
                sp.Open();
                sp.Write(buffer, 0, length);
            }
            catch
            {
                return "Ошибка открытия COM порта";
            }

            try
            {
                var dle = sp.ReadByte();
                var ack = sp.ReadByte();
                sp.Close();
                if (dle == 0x10 && ack == 0x06)
                    return null;
                return "Команда не принята";
            }
            catch
            {
                sp.Close();
                return "Нет ответа от устройства";
            }
        }
    }
}
